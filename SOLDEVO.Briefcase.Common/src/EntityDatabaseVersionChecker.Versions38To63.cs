/*
 * Upgrades the companion database schema from version 38 to 63, with one private method per step,
 * each applying its changes through _connection and then writing its own number into the version
 * table. Each step picks SQL Server or Oracle from the connection string prefix and takes type
 * names, key syntax and the version table name from that flag. Later steps build on earlier ones
 * (39 replaces 38's column, and 52 and 55 extend tables from 50 and 53), so they must run in
 * ascending order. Steps 56 and 57 also use _deloDbConnection and return without stamping when it
 * is null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
namespace SOLDEVO.Briefcase.Common {
	public partial class EntityDatabaseVersionChecker {

        #region UpdateToVersion38

        /// <summary>
        /// Adds the nullable SendControlResolutions flag column to MobileChiefSettings. The ADD is
        /// not guarded, so a database that already has the column throws here, the version UPDATE
        /// never runs, and the stored number remains 37.
        /// </summary>
        private void UpdateToVersion38 ()
        {
            // Only a connection string that begins exactly with "Provider=SQLOLEDB"
            // (case-sensitive) selects SQL Server types and names. Every other provider takes the
            // Oracle branch, and the same test is repeated in each step below.
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
			// Every step writes the same version table, named Version on SQL Server and
			// BCASE_VERSION on Oracle. The name is always one of these two constants and is
			// interpolated into the UPDATE text of each step.
			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            // The schema change and the version stamp share one Serializable transaction. If any
            // statement throws, the using block disposes the transaction without Commit, the
            // stored version stays at the previous number, and this step is attempted again on the
            // next run.
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                // One command object carries both statements. Only CommandText is reassigned
                // between them, so the version UPDATE runs on the same transaction as the ALTER.
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    // ADO.NET requires a command on a connection with a pending local transaction
                    // to carry that transaction. Without this assignment ExecuteNonQuery throws
                    // InvalidOperationException.
                    command.Transaction = transaction;
                    // With SQL Server the text becomes ALTER TABLE MobileChiefSettings ADD
                    // SendControlResolutions bit NULL, and with Oracle the type is CHAR(1). The
                    // \r\n pieces only lay the statement out over lines.
                    command.CommandText =
                        "ALTER TABLE MobileChiefSettings\r\n" +
                        "    ADD \r\n" +
                        "   SendControlResolutions " + (isSql ? "bit" : "CHAR(1)") + " NULL";
					command.ExecuteNonQuery();
                    // The UPDATE has no WHERE clause, so it writes ID on every row of the version
                    // table. It runs last so the number only advances after the schema change has
                    // succeeded.
                    command.CommandText = $"UPDATE {versionTableName} SET ID=38";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion39

        /// <summary>
        /// Only Oracle changes anything here. It replaces the CHAR(1) column added in step 38 with
        /// a NUMBER(1) column of the same name. SQL Server only stamps the version.
        /// </summary>
        private void UpdateToVersion39 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand()) {
					command.Transaction = transaction;
                    if (!isSql)
                    {
                        // Oracle folds unquoted identifiers to upper case, so MOBILECHIEFSETTINGS
                        // here names the same table as MobileChiefSettings in step 38.
                        command.CommandText = "ALTER TABLE MOBILECHIEFSETTINGS\r\n" +
                                              "    DROP COLUMN\r\n" +
                                              "   SendControlResolutions";
                        // The drop failing (for example when the column does not exist) is
                        // swallowed so the ADD below still runs. The ADD itself is not guarded, so
                        // a leftover column of that name would abort the step.
                        try
                        {
                            command.ExecuteNonQuery();
                        } catch
                        {
                            // ignored
                        }
                            // The column comes back empty. Values held by the dropped CHAR(1)
                            // column are not copied, so every existing row has
                            // SENDCONTROLRESOLUTIONS null after this step.
                            command.CommandText =
							"ALTER TABLE MOBILECHIEFSETTINGS\r\n" +
                            "    ADD\r\n" +
                            "   SENDCONTROLRESOLUTIONS NUMBER(1) NULL";
						command.ExecuteNonQuery();
					}
                    // The stamp sits outside the Oracle branch, so a SQL Server database moves
                    // from 38 to 39 with no schema change at all.
                    command.CommandText = $"UPDATE {versionTableName} SET ID=39";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion40

        /// <summary>
        /// Renames the Department table to BC_Department, keeping its columns and rows. The rename
        /// is the only schema change in this step.
        /// </summary>
        private void UpdateToVersion40 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    if (isSql)
                    {
                        // A failed rename is swallowed so the version still advances, for example
                        // when the table already has the new name or is absent. Each provider uses
                        // its own rename syntax.
                        command.CommandText = "EXEC sp_rename 'Department', 'BC_Department'";
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                    else
                    {
                        // The names in Oracle's RENAME statement are unquoted, so they are read in
                        // upper case as DEPARTMENT and BC_DEPARTMENT.
                        command.CommandText = "RENAME TABLE DEPARTMENT TO BC_DEPARTMENT";
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch
                        {
                            // ignored
                        }
                    }
					// The stamp runs whatever the rename did, so once version 40 is written this
					// step is not attempted again on later runs.
					command.CommandText = $"UPDATE {versionTableName} SET ID=40";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion41

        /// <summary>
        /// Adds the nullable Priority flag column to Chief. Unlike steps 42 and 51 the ADD is
        /// unguarded, so an existing Priority column aborts the step with the version still at 40.
        /// </summary>
        private void UpdateToVersion41 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // On Oracle the text reads ALTER TABLE Chief ADD Priority CHAR(1) NULL. On SQL
                    // Server the same column is a bit.
                    command.CommandText =
                        "ALTER TABLE Chief\r\n" +
                        "    ADD \r\n" +
                        "   Priority " + (isSql ? "bit" : "CHAR(1)") + " NULL";
					command.ExecuteNonQuery();
                    command.CommandText = $"UPDATE {versionTableName} SET ID=41";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion42

        /// <summary>
        /// Adds PrioritySrvAddress, a nullable text column of up to 255 characters, to
        /// MobileChiefSettings, the table that received SendControlResolutions in step 38.
        /// </summary>
        private void UpdateToVersion42 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // The ADD is wrapped in try/catch so a database that already has this column
                    // still reaches version 42 instead of stopping here.
                    command.CommandText =
                        "ALTER TABLE MobileChiefSettings\r\n" +
                        "    ADD \r\n" +
                        "   PrioritySrvAddress " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL";
                    try
                    {
						command.ExecuteNonQuery();
                    } catch
                    {
                        // ignored
                    }
                    // This runs whether the ADD succeeded or its exception was swallowed above, so
                    // a leftover PrioritySrvAddress column does not hold the version at 41.
                    command.CommandText = $"UPDATE {versionTableName} SET ID=42";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion43

        /// <summary>
        /// Creates the VisaKind table with a text Id key, an optional Name, a Sign flag and a
        /// Changed date-time column.
        /// </summary>
        private void UpdateToVersion43 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    // The boolean-like Sign column is BIT on SQL Server and CHAR(1) on Oracle,
                    // matching the other flag columns added in these steps.
                    command.CommandText =
                        "CREATE TABLE VisaKind (\r\n" +
                        "    Id                       " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NOT NULL,\r\n" +
                        "    Name                     " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" +
                        "    Sign                     " + (isSql ? "BIT" : "CHAR(1)") + " NULL,\r\n" +
                        "    Changed                     " + (isSql ? "DATETIME" : "TIMESTAMP") + " NULL, \r\n" +
                        "    " + (isSql ? "PRIMARY KEY CLUSTERED (Id ASC)" : "CONSTRAINT id_pk PRIMARY KEY (Id)") + ")";
					// CREATE TABLE has no existence check, so a database that already has VisaKind
					// throws here and keeps version 42. Because Id is the primary key, each Id
					// value occurs in one row at most.
					command.ExecuteNonQuery();

                    command.CommandText = $"UPDATE {versionTableName} SET ID=43";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion44

        /// <summary>
        /// Adds the nullable Priority flag to PARCEL, typed bit or CHAR(1) like Chief.Priority in
        /// step 41. An existing column of that name aborts the step at version 43.
        /// </summary>
        private void UpdateToVersion44 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText =
                        "ALTER TABLE PARCEL\r\n" +
                        "    ADD \r\n" +
                        "   Priority " + (isSql ? "bit" : "CHAR(1)") + " NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = $"UPDATE {versionTableName} SET ID=44";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion45

        /// <summary>
        /// Adds the nullable PreserveRecievedFiles flag to USR. Queries must use the column name
        /// exactly as written here, and an existing column of that name aborts the step at version
        /// 44.
        /// </summary>
        private void UpdateToVersion45 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText =
                        "ALTER TABLE USR\r\n" +
                        "    ADD \r\n" +
                        "   PreserveRecievedFiles " + (isSql ? "bit" : "CHAR(1)") + " NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = $"UPDATE {versionTableName} SET ID=45";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion46

        /// <summary>
        /// Adds the nullable DoNotSendResFiles flag to MOBILECHIEFSETTINGS, the table extended in
        /// steps 38 and 42. On Oracle the upper-case name denotes the same table, and the ADD is
        /// unguarded.
        /// </summary>
        private void UpdateToVersion46 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText =
                        "ALTER TABLE MOBILECHIEFSETTINGS\r\n" +
                        "    ADD \r\n" +
                        "   DoNotSendResFiles " + (isSql ? "bit" : "CHAR(1)") + " NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = $"UPDATE {versionTableName} SET ID=46";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion47

        /// <summary>
        /// Adds four nullable text columns of up to 255 characters to USR, named for client,
        /// protocol, iOS and device versions. Step 52 gives WORKER the same four columns.
        /// </summary>
        private void UpdateToVersion47 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // All four columns are added in one ALTER statement, so either all of them are
                    // created or the step fails as a whole.
                    command.CommandText =
                        "ALTER TABLE USR\r\n" +
                        "    ADD \r\n" +
                        "   ClientVersion                     " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" +
                        "   ProtocolVersion                     " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" +
                        "   iOSVersion                     " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" + "   DeviceVersion                     " +
                        (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL";
                    command.ExecuteNonQuery();
                    // The stamp follows the single ALTER, so version 47 is written only if all
                    // four columns were added.
                    command.CommandText = $"UPDATE {versionTableName} SET ID=47";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion48

        /// <summary>
        /// Creates PARCELTASK with one row per parcel and addressee pair, a nullable integer State,
        /// and a PRIORITY flag typed like the Priority columns of steps 41 and 44.
        /// </summary>
        private void UpdateToVersion48()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    // The primary key is composite, so one ParcelKey may appear once per Adressee.
                    // Inserting the same pair twice is rejected.
                    command.CommandText =
                    "CREATE TABLE PARCELTASK (\r\n" +
                    "   ParcelKey                     " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NOT NULL,\r\n" +
                    "   Adressee                     " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NOT NULL,\r\n" +
                    "   State                     " + (isSql ? "INT" : "NUMBER(10)") + " NULL,\r\n" +
                    "   PRIORITY                      " + (isSql ? "BIT" : "CHAR(1)") + " NULL,\r\n" +
                    "    " + (isSql ? "PRIMARY KEY CLUSTERED (ParcelKey ASC, Adressee ASC)" : "CONSTRAINT id_pk PRIMARY KEY (ParcelKey, Adressee)") + ")";
                    // Both key columns are NOT NULL, so every row must name a parcel and an
                    // addressee. An existing PARCELTASK table makes this CREATE throw and the
                    // version stays at 47.
                    command.ExecuteNonQuery();

                    command.CommandText = $"UPDATE {versionTableName} SET ID=48";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion49

        /// <summary>
        /// Widens the TEXT columns of SOCKETMESSAGE and NEWS to unbounded text types, then creates
        /// lookup indexes, and stamps 49 only after all seven statements have run.
        /// </summary>
        private void UpdateToVersion49()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;

            // SOCKETMESSAGE
            command.CommandText = $"ALTER TABLE SOCKETMESSAGE ALTER COLUMN TEXT {(isSql ? "NVARCHAR(MAX)" : "NCLOB")}";
            // On SQL Server the statement reads ALTER TABLE SOCKETMESSAGE ALTER COLUMN TEXT
            // NVARCHAR(MAX). With Oracle the type part is NCLOB.
            command.ExecuteNonQuery();

            // NEWS
            command.CommandText = $"ALTER TABLE NEWS ALTER COLUMN TEXT {(isSql ? "NVARCHAR(MAX)" : "NCLOB")}";
					command.ExecuteNonQuery();

                    // INDICES

                    command.CommandText =
                        "CREATE INDEX RECEIVER_IDX ON SOCKETMESSAGE (RECEIVER)";
                    // The five CREATE INDEX statements run in order on the same command. The first
                    // one that throws skips the rest and the stamp, leaving the version at 48.
                    command.ExecuteNonQuery();
                    command.CommandText =
                        "CREATE INDEX CHANGED_IDX ON SOCKETMESSAGE (CHANGED)";
                    command.ExecuteNonQuery();
                    command.CommandText =
                        "CREATE INDEX CHANGED_IDX ON NEWS (CHANGED)";
                    command.ExecuteNonQuery();
                    command.CommandText =
                        "CREATE INDEX RECEIVER_IDX ON MEETING (CHANGED)";
                    command.ExecuteNonQuery();
                    command.CommandText =
                        "CREATE INDEX CHANGED_IDX ON STATISTICSRECORD (CHANGED)";
                    command.ExecuteNonQuery();
                    command.CommandText = $"UPDATE {versionTableName} SET ID=49";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion50

        /// <summary>
        /// Creates ClientVersion, keyed by a VersionNumber string of up to 250 characters, with
        /// unbounded Changes text and a Changed date-time. Step 52 later adds a URL column to it.
        /// </summary>
        private void UpdateToVersion50() {
			bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    // VERSION
                    command.CommandText =
                        "CREATE TABLE ClientVersion (\r\n" +
                        "VersionNumber " + (isSql ? "NVARCHAR(250)" : "NVARCHAR2(250)") + " NOT NULL,\r\n" +
                        "Changes " + (isSql ? "NVARCHAR(MAX)" : "NCLOB") + " NULL,\r\n" +
                        "Changed " + (isSql ? "DATETIME" : "TIMESTAMP") + " NULL,\r\n" + (isSql ? "PRIMARY KEY CLUSTERED (VersionNumber ASC)" : "CONSTRAINT id_pk PRIMARY KEY (VersionNumber)") + ")";
					// An existing ClientVersion table makes this CREATE throw, so the version
					// stays at 49.
					command.ExecuteNonQuery();

                    command.CommandText = $"UPDATE {versionTableName} SET ID=50";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion51

        /// <summary>
        /// Adds the nullable ServerAddress text column, up to 255 characters, to
        /// MobileChiefSettings.
        /// </summary>
        private void UpdateToVersion51 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Same guard as step 42: an existing ServerAddress column is tolerated, and
                    // the version is stamped either way.
                    command.CommandText =
                        "ALTER TABLE MobileChiefSettings\r\n" +
                        "    ADD \r\n" +
                        "   ServerAddress " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL";
                    try
                    {
						command.ExecuteNonQuery();
                    } catch
                    {
                        // ignored
                    }
                    command.CommandText = $"UPDATE {versionTableName} SET ID=51";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion52

        private void UpdateToVersion52 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // WORKER gets the same four version columns that step 47 gave USR, in a single
                    // statement. The ClientVersion table created in step 50 must already exist for
                    // the second ALTER below.
                    command.CommandText =
                        "ALTER TABLE WORKER\r\n" +
                        "    ADD \r\n" + "   ClientVersion                     " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" + "   ProtocolVersion                     " +
                        (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" + "   iOSVersion                     " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" +
                        "   DeviceVersion                     " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL";
					command.ExecuteNonQuery();

                    // URL uses the unbounded type, NVARCHAR(MAX) or NCLOB, so its length is not
                    // capped at 255 like most text columns added in these steps.
                    command.CommandText =
                        "ALTER TABLE ClientVersion\r\n" +
                        "    ADD \r\n" +
                        "   URL                     " + (isSql ? "NVARCHAR(MAX)" : "NCLOB") + " NULL";
					command.ExecuteNonQuery();
                    // Stamped only after both ALTER statements ran, so a failure in either leaves
                    // the version at 51.
                    command.CommandText = $"UPDATE {versionTableName} SET ID=52";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion53

        /// <summary>
        /// Creates UserDictionary with a GUID Id key, an integer UserId, text columns
        /// DictionaryType, ElementId, Value and GRP, unbounded Contact text and a Changed
        /// date-time. Two single-column indexes follow.
        /// </summary>
        private void UpdateToVersion53()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // On Oracle the Id column defaults to SYS_GUID(). On SQL Server it has no
                    // default, so inserts there must supply Id themselves.
                    command.CommandText =
                    "CREATE TABLE UserDictionary (\r\n" +
                    "Id " + (isSql ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") + " NOT NULL,\r\n" +
                    "UserId " + (isSql ? "INT" : "NUMBER(10)") + " NULL,\r\n" +
                    "DictionaryType " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" +
                    "ElementId " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" +
                    "Value " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" +
                    "GRP " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL,\r\n" +
                    "Contact " + (isSql ? "NVARCHAR(MAX)" : "NCLOB") + " NULL,\r\n" +
                    "Changed " + (isSql ? "DATETIME" : "TIMESTAMP") + " NULL,\r\n" +
                    "" + (isSql ? "PRIMARY KEY CLUSTERED (Id ASC)" : "CONSTRAINT id_pk PRIMARY KEY (Id)") + ")";
					command.ExecuteNonQuery();
                    // UserId and DictionaryType get separate indexes, so lookups by either column
                    // alone can use one.
                    command.CommandText =
                        "CREATE INDEX user_idx ON UserDictionary (UserId)";
					command.ExecuteNonQuery();
                    command.CommandText =
                        "CREATE INDEX type_idx ON UserDictionary (DictionaryType)";
					command.ExecuteNonQuery();

                    command.CommandText = $"UPDATE {versionTableName} SET ID=53";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion54

        /// <summary>
        /// Adds Size and Checksum to Attachment in one ALTER, so both columns are created together
        /// or the step fails with the version at 53.
        /// </summary>
        private void UpdateToVersion54 ()
        {
			bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {

                    command.Transaction = transaction;

                    // Size uses a 64-bit type (BIGINT or NUMBER(19)), so values above
                    // Int32.MaxValue fit.
                    command.CommandText =
                        "ALTER TABLE Attachment\r\n" +
                        "    ADD \r\n" +
                        "   Size " + (isSql ? "BIGINT" : "NUMBER(19)") + " NULL,\r\n" +
                        "   Checksum " + (isSql ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL";
					// Both columns are nullable, so existing Attachment rows hold null in them
					// until something writes them. Checksum is stored as text of up to 255
					// characters.
					command.ExecuteNonQuery();
                    command.CommandText = $"UPDATE {versionTableName} SET ID=54";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion55

        /// <summary>
        /// Adds the nullable integer WEIGHT column to UserDictionary, which step 53 created. If
        /// that table is missing the ALTER throws and the version stays at 54.
        /// </summary>
        private void UpdateToVersion55 ()
        {
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {

                    command.Transaction = transaction;

                    command.CommandText =
                        "ALTER TABLE UserDictionary\r\n" +
                        "    ADD \r\n" +
                        "   WEIGHT " + (isSql ? "INT" : "NUMBER(10)") + " NULL";
					command.ExecuteNonQuery();
                    command.CommandText = $"UPDATE {versionTableName} SET ID=55";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion56

        /// <summary>
        /// Fills WORKER.USERID from the second database. Each worker's numeric ID is matched to a
        /// department ISN_NODE there, and the ISN_LCLASSIF of a user in that department becomes the
        /// worker's USERID.
        /// </summary>
        private void UpdateToVersion56()
        {
            // With no second database connection the step returns before stamping 56. The version
            // stays at 55 and this step runs again on the next upgrade that has the connection.
            if (_deloDbConnection == null)
                return;

            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            // The second database may use a different provider than the companion one, so its
            // numeric reads are decided separately.
            bool deloIsSql = _deloDbConnection.ConnectionString.StartsWith("Provider=SQLOLEDB");

			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
			
			using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {

                    command.Transaction = transaction;

            // Only WORKER rows whose USERID is still 0 are remapped, so rows fixed on an earlier
            // attempt are not looked up again.
            command.CommandText = "SELECT USER_ID, ID FROM WORKER WHERE USERID=0";

            // Mappings are collected first and written after the reader closes, because the
            // command's reader is still open while rows are being read.
            Dictionary<Guid, int> dic = new Dictionary<Guid, int>();

            // The reader runs on the companion command inside the Serializable transaction. The
            // lookups in the loop use the second connection, so the open reader does not block
            // them.
            using (OleDbDataReader reader = command.ExecuteReader())
            {
                while (reader != null && reader.Read())
                {
                    Guid key = reader.GetGuid(0);
                    // Oracle returns NUMBER columns as decimal, so the value is read as decimal
                    // and cast down to int. SQL Server returns INT directly.
                    int value = (int)(isSql ? reader.GetInt32(1) : reader.GetDecimal(1));
                    // This inner transaction is used only for reading. It is disposed without
                    // Commit.
                    using (OleDbTransaction deloTransaction = _deloDbConnection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        using (OleDbCommand deloCommand = _deloDbConnection.CreateCommand())
                        {
                            deloCommand.Transaction = deloTransaction;
                            // OLE DB binds the ? markers by position, so the parameter name passed
                            // below does not matter, only the order of the Add calls.
                            deloCommand.CommandText = "SELECT U.ISN_LCLASSIF FROM USER_CL U INNER JOIN DEPARTMENT D ON " +
                                "U.DUE_DEP=D.DUE WHERE D.ISN_NODE=?";
                            // Worked example: a worker row with ID 17 queries D.ISN_NODE=17. If
                            // the first returned ISN_LCLASSIF is 4021, the dictionary maps that
                            // worker's USER_ID to 4021.
                            deloCommand.Parameters.AddWithValue("@isnNode", value);

                            using (
                                OleDbDataReader deloReader = deloCommand.ExecuteReader())
                            {
                                // Only the first matching row is used. A worker whose node has no
                                // match is not added and keeps USERID 0.
                                if (deloReader != null && deloReader.Read())
                                {
                                    // Dictionary.Add throws if two WORKER rows share the same
                                    // USER_ID. That exception aborts the step, and the transaction
                                    // is not committed.
                                    dic.Add(key, (int) (deloIsSql ? deloReader.GetInt32(0) : deloReader.GetDecimal(0)));
                                }
                            }
                        }
                    }
                }
            }

            // The updates run in the companion transaction, so they commit together with the
            // version stamp at the end.
            foreach (KeyValuePair<Guid, int> pair in dic)
            {
                // A new command is created for each pair, so each UPDATE carries exactly its own
                // two parameters instead of accumulating them.
                using (OleDbCommand deloCommand = _connection.CreateCommand())
                {
                    deloCommand.Transaction = transaction;
					// The parameters are positional: USERID is added first and USER_ID second,
					// matching the order of the ? markers.
					deloCommand.CommandText = "UPDATE WORKER SET USERID=? WHERE USER_ID=?";
					deloCommand.Parameters.AddWithValue("@userId", pair.Value);
					// The Guid key is bound as its string form, not as a Guid value.
					deloCommand.Parameters.AddWithValue("@userKey", pair.Key.ToString());

					// Continuing the example, this sets USERID to 4021 on the row whose USER_ID
					// matches the bound text. The affected row count is not checked, so a pair
					// that matches no row passes without error.
					deloCommand.ExecuteNonQuery();
                }
            }

            // The stamp runs even when the dictionary is empty, for example when no worker has
            // USERID 0, so the version moves to 56 with no updates.
            command.CommandText = $"UPDATE {versionTableName} SET ID=56";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion57

        /// <summary>
        /// Registers change events in the second database by calling evnt_registr once per row for
        /// three sets: STTEXT_LIST rows with one list name, USER_LISTS rows whose NAME starts with
        /// that text, and every RESOLUTION_CATEGORY_CL row.
        /// </summary>
        private void UpdateToVersion57()
        {
            // As in step 56, a missing second connection leaves the version at 56 so the step is
            // retried later.
            if (_deloDbConnection == null)
                return;

            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            bool deloIsSql = _deloDbConnection.ConnectionString.StartsWith("Provider=SQLOLEDB");

			string versionTableName = isSql ? "Version" : "BCASE_VERSION";

            // One list is reused for all three passes and cleared between them, so each pass
            // registers only its own ids.
            var array = new List<int>();
			// The companion transaction wraps only the version stamp. Every read and procedure
			// call of this step goes through the second connection.
			using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    // All event registrations in the second database share one transaction. It
                    // commits before the companion version is stamped, so if stamping 57 later
                    // fails, the events stay registered and a rerun registers them again.
                    using (OleDbTransaction deloTransaction = _deloDbConnection.BeginTransaction())
                    {
                        // The second database transaction was begun without an isolation level, so
                        // it uses the provider's default rather than Serializable.
                        using (OleDbCommand deloCommand = _deloDbConnection.CreateCommand())
                        {
                            deloCommand.Transaction = deloTransaction;
                            // The ids are read completely before any procedure call, because the
                            // reader keeps the command busy until it is closed.
                            deloCommand.CommandText = "SELECT ISN_STTEXT_LIST, LIST_NAME FROM STTEXT_LIST WHERE LIST_NAME='ММР'";

                            using (OleDbDataReader deloReader = deloCommand.ExecuteReader())
                            {
                                while (deloReader != null && deloReader.Read())
                                {
                                    // Ids must fit in an int. The explicit decimal-to-int
                                    // conversion throws OverflowException for larger values, which
                                    // aborts the step before the commit of the second database.
                                    int value = (int) (deloIsSql ? deloReader.GetInt32(0) : deloReader.GetDecimal(0));
                                    array.Add(value);
                                }
                            }
                        }

                        foreach (int s in array)
                        {
                            // A fresh command per id keeps the parameter list at exactly five
                            // entries. OLE DB passes them to evnt_registr by position, so the Add
                            // order must match the procedure's argument order.
                            using (OleDbCommand deloCommand = _deloDbConnection.CreateCommand())
                            {
                                deloCommand.Transaction = deloTransaction;
                                // The parameters are passed positionally to evnt_registr. The kind
                                // is 2, the doc-group argument is null, and the flag names the
                                // table.
                                deloCommand.CommandType = CommandType.StoredProcedure;
                                deloCommand.CommandText = "evnt_registr";
                                deloCommand.Parameters.Add(new OleDbParameter("@aKindEvent", 2));
                                deloCommand.Parameters.Add(new OleDbParameter("@aTableName", "STTEXT_LIST"));
                                // The id goes in as text, so id 12 is passed as "12".
                                deloCommand.Parameters.Add(new OleDbParameter("@aObject_id", s.ToString()));
                                deloCommand.Parameters.Add(new OleDbParameter("@aDueDocgroup", null));
                                deloCommand.Parameters.Add(new OleDbParameter("@aFlags", "U_STTEXT"));
                                deloCommand.ExecuteNonQuery();
                            }
                        }

                        // The list is cleared here so the next pass does not re-register the
                        // STTEXT_LIST ids.
                        array.Clear();

                        using (OleDbCommand deloCommand = _deloDbConnection.CreateCommand())
                        {
                            deloCommand.Transaction = deloTransaction;
                            // LIKE with a trailing % matches every list name that starts with this
                            // prefix, not only an exact name.
                            deloCommand.CommandText = "SELECT ISN_LIST, NAME FROM USER_LISTS WHERE NAME LIKE 'ММР%'";

                            using (OleDbDataReader deloReader = deloCommand.ExecuteReader())
                            {
                                while (deloReader != null && deloReader.Read())
                                {
                                    int value = (int) (deloIsSql ? deloReader.GetInt32(0) : deloReader.GetDecimal(0));
                                    array.Add(value);
                                }
                            }
                        }

                        // Second pass: the same call for each USER_LISTS id, with that table name
                        // and the U_USER_LISTS flag.
                        foreach (int s in array)
                        {
                            using (OleDbCommand deloCommand = _deloDbConnection.CreateCommand())
                            {
                                deloCommand.Transaction = deloTransaction;
                                deloCommand.CommandType = CommandType.StoredProcedure;
                                deloCommand.CommandText = "evnt_registr";
                                deloCommand.Parameters.Add(new OleDbParameter("@aKindEvent", 2));
                                deloCommand.Parameters.Add(new OleDbParameter("@aTableName", "USER_LISTS"));
                                deloCommand.Parameters.Add(new OleDbParameter("@aObject_id", s.ToString()));
                                deloCommand.Parameters.Add(new OleDbParameter("@aDueDocgroup", null));
                                deloCommand.Parameters.Add(new OleDbParameter("@aFlags", "U_USER_LISTS"));
                                deloCommand.ExecuteNonQuery();
                            }
                        }

                        // Emptied again so the third pass registers only resolution category ids.
                        array.Clear();

                        using (OleDbCommand deloCommand = _deloDbConnection.CreateCommand())
                        {
                            deloCommand.Transaction = deloTransaction;
                            // This pass has no filter, so every resolution category row is
                            // registered.
                            deloCommand.CommandText = "SELECT ISN_LCLASSIF, CLASSIF_NAME FROM RESOLUTION_CATEGORY_CL";

                            using (OleDbDataReader deloReader = deloCommand.ExecuteReader())
                            {
                                while (deloReader != null && deloReader.Read())
                                {
                                    // As above, Oracle numbers come back as decimal and are
                                    // truncated to int.
                                    int value = (int)(deloIsSql ? deloReader.GetInt32(0) : deloReader.GetDecimal(0));
                                    array.Add(value);
                                }
                            }
                        }

                        // Third pass: the same call for each RESOLUTION_CATEGORY_CL id. With an
                        // empty table no call is made and the step still goes on to the commit and
                        // the stamp.
                        foreach (int s in array)
                        {
                            using (OleDbCommand deloCommand = _deloDbConnection.CreateCommand())
                            {
                                deloCommand.Transaction = deloTransaction;
                                deloCommand.CommandType = CommandType.StoredProcedure;
                                deloCommand.CommandText = "evnt_registr";
                                deloCommand.Parameters.Add(new OleDbParameter("@aKindEvent", 2));
                                deloCommand.Parameters.Add(new OleDbParameter("@aTableName", "RESOLUTION_CATEGORY_CL"));
                                deloCommand.Parameters.Add(new OleDbParameter("@aObject_id", s.ToString()));
                                deloCommand.Parameters.Add(new OleDbParameter("@aDueDocgroup", null));
                                deloCommand.Parameters.Add(new OleDbParameter("@aFlags", "U_RESOLUTION_CATEGORY_CL"));
                                deloCommand.ExecuteNonQuery();
                            }
                        }

                        // Reached only if all three passes finished. An exception in any of them
                        // skips this Commit, and disposing the uncommitted transaction discards
                        // this attempt's registrations in the second database.
                        deloTransaction.Commit();
                    }
                    
                    // The companion version moves to 57 only after the second database's
                    // registrations were committed.
                    command.CommandText = $"UPDATE {versionTableName} SET ID=57";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion58

        /// <summary>
        /// Creates ParameterType and ClientParameter, both keyed by a GUID Id. It then links
        /// ClientParameter.Client to CHIEF and ClientParameter.Type to ParameterType with foreign
        /// keys.
        /// </summary>
        private void UpdateToVersion58() {
			bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
			string versionTableName = isSql ? "Version" : "BCASE_VERSION";
			using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable)) {
				using (OleDbCommand command = _connection.CreateCommand()) {
					command.Transaction = transaction;

					// Both tables are created before any foreign keys, because the constraints
					// below need both tables to exist.
					command.CommandText =
						"CREATE TABLE ParameterType (\r\n" +
						"\tId " + (isSql ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") + " NOT NULL,\r\n" +
						"\tCPType " + (isSql ? "INT" : "NUMBER(10)") + " NULL,\r\n" +
						"\tName " + (isSql ? "nvarchar(255)" : "nvarchar2(255)") + " NULL,\r\n" +
						"\tMinValue " + (isSql ? "nvarchar(255)" : "nvarchar2(255)") + " NULL,\r\n" +
						"\tMaxValue " + (isSql ? "nvarchar(255)" : "nvarchar2(255)") + " NULL,\r\n" +
						"\tFormat " + (isSql ? "nvarchar(255)" : "nvarchar2(255)") + " NULL,\r\n" +
						"\tChanged " + (isSql ? "DATETIME" : "TIMESTAMP") + " NULL,\r\n" +
						"    " + (isSql ? "PRIMARY KEY CLUSTERED (Id ASC)" : "CONSTRAINT id_pk PRIMARY KEY (Id)") + ")";
					command.ExecuteNonQuery();

					// Type and Client use the same GUID types as the Id columns, UNIQUEIDENTIFIER
					// on SQL Server and RAW(16) on Oracle.
					command.CommandText =
						"CREATE TABLE ClientParameter (\r\n" +
						"\tId " + (isSql ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") + " NOT NULL,\r\n" +
						"\tName " + (isSql ? "nvarchar(255)" : "nvarchar2(255)") + " NULL,\r\n" +
						"\tValue " + (isSql ? "nvarchar(255)" : "nvarchar2(255)") + " NULL,\r\n" +
						"\tChanged " + (isSql ? "DATETIME" : "TIMESTAMP") + " NULL,\r\n" +
						"\tType " + (isSql ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") + " NULL,\r\n" +
						"\tClient " + (isSql ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") + " NULL,\r\n" +
						"    " + (isSql ? "PRIMARY KEY CLUSTERED (Id ASC)" : "CONSTRAINT id_pk PRIMARY KEY (Id)") + ")";
					command.ExecuteNonQuery();

					// Client references CHIEF(UserId). That column must be unique or a primary
					// key, and its type must match Client, or the ALTER fails and the version
					// stays at 57.
					command.CommandText =
						"ALTER TABLE CLIENTPARAMETER ADD  CONSTRAINT FK_CLIENT FOREIGN KEY(Client)\r\n" +
						"REFERENCES CHIEF (UserId)";
					command.ExecuteNonQuery();
					// Type references ParameterType.Id, so a ClientParameter row may only point at
					// an existing parameter type or leave Type null.
					command.CommandText =
						"ALTER TABLE CLIENTPARAMETER  ADD  CONSTRAINT FR_TYPE FOREIGN KEY(Type)\r\n" +
						"REFERENCES PARAMETERTYPE (Id)";
					command.ExecuteNonQuery();

					// Written after both constraints were created, so reaching version 58 means
					// both tables and both foreign key statements ran.
					command.CommandText = $"UPDATE {versionTableName} SET ID=58";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

        #endregion

        #region UpdateToVersion59

        /// <summary>
        /// Классификаторы документов дела (группы, грифы, рубрики, регионы, типы связок, статусы исполнения, категории поручений)
        /// </summary>
        private void UpdateToVersion59()
        {
            // Creates the seven BC_ classifier tables in one transaction and stamps 59.
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            // Each fragment starts with a space, so "Name" + S yields "Name NVARCHAR(255)" on SQL
            // Server and "Name NVARCHAR2(255)" on Oracle.
            string S = isSql ? " NVARCHAR(255)" : " NVARCHAR2(255)";
            string L = isSql ? " NVARCHAR(2000)" : " NVARCHAR2(2000)";
            string D = isSql ? " DATETIME" : " TIMESTAMP";
            string I = isSql ? " INT" : " NUMBER(10)";
            string B = isSql ? " BIT" : " CHAR(1)";
            // The seven classifier tables share one shape: a LID text key, EntityUID, a Name or
            // Text column and Changed. Each Oracle constraint carries its own name, such as
            // bc_group_pk.
            var tables = new[]
            {                "CREATE TABLE BC_Group (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "Name" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_group_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Access (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "Name" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_access_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Rubric (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "Name" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_rubric_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Region (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "Name" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_region_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_LinkType (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "Name" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_linktype_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_ExecutionStatus (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "Text" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_executionstatus_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Category (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "Text" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_category_pk PRIMARY KEY (LID)") + ")"
            };

            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Statements run in array order on one command. If one throws, for example
                    // because BC_Rubric already exists, the later tables and the stamp are skipped
                    // and the version stays at 58.
                    foreach (var table in tables)
                    {
                        command.CommandText = table;
                        command.ExecuteNonQuery();
                    }

                    command.CommandText = $"UPDATE {versionTableName} SET ID=59";
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        #endregion

        #region UpdateToVersion60

        /// <summary>
        /// Контакты (организации, подразделения, должностные и частные лица, адреса и электронные адреса)
        /// </summary>
        private void UpdateToVersion60()
        {
            // Creates the seven BC_ contact tables in one transaction and stamps 60.
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            string S = isSql ? " NVARCHAR(255)" : " NVARCHAR2(255)";
            string L = isSql ? " NVARCHAR(2000)" : " NVARCHAR2(2000)";
            string D = isSql ? " DATETIME" : " TIMESTAMP";
            string I = isSql ? " INT" : " NUMBER(10)";
            string B = isSql ? " BIT" : " CHAR(1)";
            // BC_Contact refers to organization, department, official person and private person
            // rows through plain LID text columns with no declared foreign keys, so the schema
            // does not check those references. Address and electronic-contact rows are keyed by
            // (ContactLID, Position), so one contact can hold several, such as (C1, 1) and (C1,
            // 2), but never two at the same position. FullName and address Text use the
            // 2000-character type.
            var tables = new[]
            {                "CREATE TABLE BC_Organization (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "ShortName" + S + " NULL,\r\n" +
                    "FullName" + L + " NULL,\r\n" +
                    "INN" + S + " NULL,\r\n" +
                    "OKPO" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_organization_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Contact_Department (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "Name" + S + " NULL,\r\n" +
                    "Idx" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_contact_department_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_OfficialPerson (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "FIO" + S + " NULL,\r\n" +
                    "Post" + S + " NULL,\r\n" +
                    "Idx" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_officialperson_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_PrivatePerson (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "FIO" + S + " NULL,\r\n" +
                    "Sex" + I + " NULL,\r\n" +
                    "INN" + S + " NULL,\r\n" +
                    "PassportSeries" + S + " NULL,\r\n" +
                    "PassportNumber" + S + " NULL,\r\n" +
                    "PassportGivenBy" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_privateperson_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Contact (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "OrganizationLID" + S + " NULL,\r\n" +
                    "DepartmentLID" + S + " NULL,\r\n" +
                    "OfficialPersonLID" + S + " NULL,\r\n" +
                    "PersonLID" + S + " NULL,\r\n" +
                    "RegNumber" + S + " NULL,\r\n" +
                    "RegDate" + D + " NULL,\r\n" +
                    "SignDate" + D + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_contact_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Contact_Address (\r\n" +
                    "ContactLID" + S + " NOT NULL,\r\n" +
                    "Position" + I + " NOT NULL,\r\n" +
                    "ZipCode" + S + " NULL,\r\n" +
                    "RegionLID" + S + " NULL,\r\n" +
                    "Settlement" + S + " NULL,\r\n" +
                    "Text" + L + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (ContactLID, Position)" : "CONSTRAINT bc_contact_address_pk PRIMARY KEY (ContactLID, Position)") + ")",
                "CREATE TABLE BC_Contact_Econtact (\r\n" +
                    "ContactLID" + S + " NOT NULL,\r\n" +
                    "Position" + I + " NOT NULL,\r\n" +
                    "Address" + S + " NULL,\r\n" +
                    "Type" + S + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (ContactLID, Position)" : "CONSTRAINT bc_contact_econtact_pk PRIMARY KEY (ContactLID, Position)") + ")"
            };

            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Run in array order. The first failing CREATE skips the rest and the stamp,
                    // leaving the version at 59.
                    foreach (var table in tables)
                    {
                        command.CommandText = table;
                        command.ExecuteNonQuery();
                    }

                    command.CommandText = $"UPDATE {versionTableName} SET ID=60";
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        #endregion

        #region UpdateToVersion61

        /// <summary>
        /// Документы и их списки (рубрики, авторы, корреспонденты, адресаты, дополнительные реквизиты)
        /// </summary>
        private void UpdateToVersion61()
        {
            // Creates BC_Document and its five child list tables, then stamps 61.
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            string S = isSql ? " NVARCHAR(255)" : " NVARCHAR2(255)";
            string L = isSql ? " NVARCHAR(2000)" : " NVARCHAR2(2000)";
            string D = isSql ? " DATETIME" : " TIMESTAMP";
            string I = isSql ? " INT" : " NUMBER(10)";
            string B = isSql ? " BIT" : " CHAR(1)";
            // BC_Document holds one row per LID. Its child tables for rubrics, authors, writers,
            // addressees and fields are keyed by (DocumentLID, Position), so a document with two
            // addressees stores rows such as (D1, 1, C5) and (D1, 2, C7), and a repeated position
            // is rejected.
            var tables = new[]
            {                "CREATE TABLE BC_Document (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "DocumentId" + S + " NULL,\r\n" +
                    "TStamp" + D + " NULL,\r\n" +
                    "Type" + I + " NULL,\r\n" +
                    "Status" + I + " NULL,\r\n" +
                    "Version" + I + " NULL,\r\n" +
                    "RegNumber" + S + " NULL,\r\n" +
                    "RegDate" + D + " NULL,\r\n" +
                    "BCGroupLID" + S + " NULL,\r\n" +
                    "AccessLID" + S + " NULL,\r\n" +
                    "Consists" + S + " NULL,\r\n" +
                    "Annotation" + L + " NULL,\r\n" +
                    "Note" + L + " NULL,\r\n" +
                    "Collective" + B + " NULL,\r\n" +
                    "DocKind" + I + " NULL,\r\n" +
                    "ControlState" + I + " NULL,\r\n" +
                    "ControlContactLID" + S + " NULL,\r\n" +
                    "Deadline" + D + " NULL,\r\n" +
                    "Summary" + L + " NULL,\r\n" +
                    "FactDate" + D + " NULL,\r\n" +
                    "Resume" + L + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_document_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Document_Rubric (\r\n" +
                    "DocumentLID" + S + " NOT NULL,\r\n" +
                    "Position" + I + " NOT NULL,\r\n" +
                    "RubricLID" + S + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (DocumentLID, Position)" : "CONSTRAINT bc_document_rubric_pk PRIMARY KEY (DocumentLID, Position)") + ")",
                "CREATE TABLE BC_Document_Author (\r\n" +
                    "DocumentLID" + S + " NOT NULL,\r\n" +
                    "Position" + I + " NOT NULL,\r\n" +
                    "ContactLID" + S + " NULL,\r\n" +
                    "RegNumber" + S + " NULL,\r\n" +
                    "RegDate" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (DocumentLID, Position)" : "CONSTRAINT bc_document_author_pk PRIMARY KEY (DocumentLID, Position)") + ")",
                "CREATE TABLE BC_Document_Writer (\r\n" +
                    "DocumentLID" + S + " NOT NULL,\r\n" +
                    "Position" + I + " NOT NULL,\r\n" +
                    "ContactLID" + S + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (DocumentLID, Position)" : "CONSTRAINT bc_document_writer_pk PRIMARY KEY (DocumentLID, Position)") + ")",
                "CREATE TABLE BC_Document_Addressee (\r\n" +
                    "DocumentLID" + S + " NOT NULL,\r\n" +
                    "Position" + I + " NOT NULL,\r\n" +
                    "ContactLID" + S + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (DocumentLID, Position)" : "CONSTRAINT bc_document_addressee_pk PRIMARY KEY (DocumentLID, Position)") + ")",
                "CREATE TABLE BC_Document_Field (\r\n" +
                    "DocumentLID" + S + " NOT NULL,\r\n" +
                    "Position" + I + " NOT NULL,\r\n" +
                    "Name" + S + " NULL,\r\n" +
                    "GRP" + S + " NULL,\r\n" +
                    "Type" + I + " NULL,\r\n" +
                    "Value" + L + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (DocumentLID, Position)" : "CONSTRAINT bc_document_field_pk PRIMARY KEY (DocumentLID, Position)") + ")"
            };

            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Same order rule as the earlier steps: the first failing CREATE skips the
                    // rest and the stamp, leaving the version at 60.
                    foreach (var table in tables)
                    {
                        command.CommandText = table;
                        command.ExecuteNonQuery();
                    }

                    command.CommandText = $"UPDATE {versionTableName} SET ID=61";
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        #endregion

        #region UpdateToVersion62

        /// <summary>
        /// Поручения и исполнители
        /// </summary>
        private void UpdateToVersion62()
        {
            // Creates BC_Task, BC_Executor and BC_Task_Field, then stamps 62.
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            string S = isSql ? " NVARCHAR(255)" : " NVARCHAR2(255)";
            string L = isSql ? " NVARCHAR(2000)" : " NVARCHAR2(2000)";
            string D = isSql ? " DATETIME" : " TIMESTAMP";
            string I = isSql ? " INT" : " NUMBER(10)";
            string B = isSql ? " BIT" : " CHAR(1)";
            // BC_Task and BC_Executor each have a single LID key. An executor points at its task
            // through the nullable TaskLID, and its Position is a plain nullable column outside
            // the key, so several executors may share one. BC_Task_Field follows the document
            // field layout, keyed by (TaskLID, Position).
            var tables = new[]
            {                "CREATE TABLE BC_Task (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "DocumentLID" + S + " NULL,\r\n" +
                    "TaskId" + S + " NULL,\r\n" +
                    "IsKey" + B + " NULL,\r\n" +
                    "DocumentId" + S + " NULL,\r\n" +
                    "ParentId" + S + " NULL,\r\n" +
                    "Type" + I + " NULL,\r\n" +
                    "Privacy" + B + " NULL,\r\n" +
                    "Num" + S + " NULL,\r\n" +
                    "AuthorContactLID" + S + " NULL,\r\n" +
                    "AuthorSignDate" + D + " NULL,\r\n" +
                    "Text" + L + " NULL,\r\n" +
                    "ControlState" + I + " NULL,\r\n" +
                    "ControlContactLID" + S + " NULL,\r\n" +
                    "Deadline" + D + " NULL,\r\n" +
                    "Summary" + L + " NULL,\r\n" +
                    "FactDate" + D + " NULL,\r\n" +
                    "Resume" + L + " NULL,\r\n" +
                    "Note" + L + " NULL,\r\n" +
                    "CategoryLID" + S + " NULL,\r\n" +
                    "ParentDocumentId" + S + " NULL,\r\n" +
                    "ParentTaskId" + S + " NULL,\r\n" +
                    "IsProject" + B + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_task_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Executor (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "TaskLID" + S + " NULL,\r\n" +
                    "Position" + I + " NULL,\r\n" +
                    "Responsible" + B + " NULL,\r\n" +
                    "ISN_DEPARTMENT" + I + " NULL,\r\n" +
                    "ContactLID" + S + " NULL,\r\n" +
                    "Text" + L + " NULL,\r\n" +
                    "ExecDate" + D + " NULL,\r\n" +
                    "StatusLID" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_executor_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Task_Field (\r\n" +
                    "TaskLID" + S + " NOT NULL,\r\n" +
                    "Position" + I + " NOT NULL,\r\n" +
                    "Name" + S + " NULL,\r\n" +
                    "GRP" + S + " NULL,\r\n" +
                    "Type" + I + " NULL,\r\n" +
                    "Value" + L + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (TaskLID, Position)" : "CONSTRAINT bc_task_field_pk PRIMARY KEY (TaskLID, Position)") + ")"
            };

            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Any CREATE that throws skips the remaining tables and the stamp, so the
                    // version stays at 61.
                    foreach (var table in tables)
                    {
                        command.CommandText = table;
                        command.ExecuteNonQuery();
                    }

                    command.CommandText = $"UPDATE {versionTableName} SET ID=62";
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        #endregion

        #region UpdateToVersion63

        /// <summary>
        /// Визы, подписи, файлы, ЭП, связки и папки
        /// </summary>
        private void UpdateToVersion63()
        {
            // Creates BC_Visa, BC_Approval, BC_DeloFile, BC_EDS, BC_Link, BC_Folder and
            // BC_Document_Folder, then stamps 63.
            bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string versionTableName = isSql ? "Version" : "BCASE_VERSION";
            string S = isSql ? " NVARCHAR(255)" : " NVARCHAR2(255)";
            string L = isSql ? " NVARCHAR(2000)" : " NVARCHAR2(2000)";
            string D = isSql ? " DATETIME" : " TIMESTAMP";
            string I = isSql ? " INT" : " NUMBER(10)";
            string B = isSql ? " BIT" : " CHAR(1)";
            // BC_Folder is the only table here with an integer LID, and
            // BC_Document_Folder.FolderLID uses the same integer type. The pair (DocumentLID,
            // FolderLID) is the key, so a document appears in a given folder at most once.
            var tables = new[]
            {                "CREATE TABLE BC_Visa (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "DocumentLID" + S + " NULL,\r\n" +
                    "ContactLID" + S + " NULL,\r\n" +
                    "SignDate" + D + " NULL,\r\n" +
                    "VisaInfo" + L + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_visa_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Approval (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "DocumentLID" + S + " NULL,\r\n" +
                    "Kind" + I + " NULL,\r\n" +
                    "ContactLID" + S + " NULL,\r\n" +
                    "SignDate" + D + " NULL,\r\n" +
                    "TermDate" + D + " NULL,\r\n" +
                    "IsKey" + B + " NULL,\r\n" +
                    "MainInfo" + L + " NULL,\r\n" +
                    "AddInfo" + L + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_approval_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_DeloFile (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "EntityUID" + S + " NULL,\r\n" +
                    "DocumentLID" + S + " NULL,\r\n" +
                    "ApprovalLID" + S + " NULL,\r\n" +
                    "TaskLID" + S + " NULL,\r\n" +
                    "ExecutorLID" + S + " NULL,\r\n" +
                    "EntityIsn" + I + " NULL,\r\n" +
                    "SubEntityIsn" + I + " NULL,\r\n" +
                    "EntityType" + S + " NULL,\r\n" +
                    "Description" + L + " NULL,\r\n" +
                    "Extension" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_delofile_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_EDS (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "DeloFileLID" + S + " NULL,\r\n" +
                    "Type" + S + " NULL,\r\n" +
                    "Certificate" + L + " NULL,\r\n" +
                    "EDate" + D + " NULL,\r\n" +
                    "KindId" + I + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_eds_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Link (\r\n" +
                    "LID" + S + " NOT NULL,\r\n" +
                    "DocumentLID" + S + " NULL,\r\n" +
                    "DocumentId" + S + " NULL,\r\n" +
                    "Description" + L + " NULL,\r\n" +
                    "URLString" + L + " NULL,\r\n" +
                    "IsIgnored" + B + " NULL,\r\n" +
                    "LinkTypeLID" + S + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_link_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Folder (\r\n" +
                    "LID" + I + " NOT NULL,\r\n" +
                    "Name" + S + " NULL,\r\n" +
                    "Color" + S + " NULL,\r\n" +
                    "Ord" + S + " NULL,\r\n" +
                    "IsInitial" + B + " NULL,\r\n" +
                    "Style" + S + " NULL,\r\n" +
                    "Cmt" + L + " NULL,\r\n" +
                    "FormattedComment" + B + " NULL,\r\n" +
                    "UserId" + I + " NULL,\r\n" +
                    "FolderType" + I + " NULL,\r\n" +
                    "Changed" + D + " NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (LID)" : "CONSTRAINT bc_folder_pk PRIMARY KEY (LID)") + ")",
                "CREATE TABLE BC_Document_Folder (\r\n" +
                    "DocumentLID" + S + " NOT NULL,\r\n" +
                    "FolderLID" + I + " NOT NULL,\r\n" +
                    (isSql ? "PRIMARY KEY CLUSTERED (DocumentLID, FolderLID)" : "CONSTRAINT bc_document_folder_pk PRIMARY KEY (DocumentLID, FolderLID)") + ")"
            };

            using (OleDbTransaction transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Seven statements run in order. The first failure skips the rest and the
                    // stamp, so the version stays at 62.
                    foreach (var table in tables)
                    {
                        command.CommandText = table;
                        command.ExecuteNonQuery();
                    }

                    command.CommandText = $"UPDATE {versionTableName} SET ID=63";
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        #endregion
    }
}
