/*
 * Brings a Briefcase database schema up to version 96, creating a one-row version table when none
 * exists. CheckDatabaseVersionAndUpdateDatabase picks the SQL Server or the dba_tables dialect
 * from the connection string, reads or seeds the stored version, turns on snapshot isolation for
 * SQL Server databases that need it, then passes that version to UpdateDatabaseVersion. That
 * method walks a chain of equality checks, each calling one UpdateToVersionN step and advancing a
 * local counter, so a database several versions behind passes through every intermediate step in
 * order. UpdateToVersion3 to 6 each run their DDL and the version-row update in one serializable
 * transaction on _connection, so a failed step leaves the stored version where it was.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace SOLDEVO.Briefcase.Common
{
	public partial class EntityDatabaseVersionChecker
	{
        /// <summary>
        /// Target schema version. A newly created version table is seeded with it, and
        /// UpdateDatabaseVersion returns at once when the stored value equals it. The last link of
        /// the chain assigns this constant after calling UpdateToVersion96, so the constant and the
        /// chain must be kept in step.
        /// </summary>
        private const int CurrentVersion = 96;
		/// <summary>
		/// Every query and migration step here runs on this connection. It must already be open,
		/// because commands are created and executed on it directly and nothing here opens it.
		/// </summary>
		private OleDbConnection _connection;
		private OleDbConnection _deloDbConnection;

		/// <summary>
		/// Stores both connections as given, without opening, validating or null-checking them; a
		/// null first connection only fails later, when CheckDatabaseVersionAndUpdateDatabase calls
		/// CreateCommand on it.
		/// </summary>
		public EntityDatabaseVersionChecker(OleDbConnection connection, OleDbConnection deloDbConnection)
		{
			_connection = connection;
		    _deloDbConnection = deloDbConnection;
		}

		/// <summary>
		/// Entry point: finds or creates the version table, reads the stored version, optionally
		/// enables snapshot isolation, then runs the upgrade chain. Exceptions from any query or
		/// step are not caught and reach the caller.
		/// </summary>
		public void CheckDatabaseVersionAndUpdateDatabase()
		{
			// Stays 0 if the version table exists but holds no row. No link in
			// UpdateDatabaseVersion matches 0, so in that case nothing is migrated.
			decimal dbVersion = 0;
		    bool needsSnapshot = false;

			// Создадим таблицу, если она отсутствует
			using (var command = _connection.CreateCommand())
			{
			    // Provider detection is a plain case-sensitive prefix test. Any connection string
			    // not starting exactly with Provider=SQLOLEDB, including one naming another SQL
			    // Server provider, takes the dba_tables branch.
			    bool isSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
                string tableName = isSql
                    ? "Version"
                    : "BCASE_VERSION";
			    // The SQL Server query returns 1 or 0, counting only base tables in
			    // INFORMATION_SCHEMA.TABLES. The other branch counts matching rows in the
			    // dba_tables dictionary view. The table names are the two constants above, not
			    // outside input.
			    command.CommandText = isSql
			        ? "IF EXISTS (SELECT 1 " +
			          "                   FROM INFORMATION_SCHEMA.TABLES " +
			          "                   WHERE TABLE_TYPE='BASE TABLE' " +
			          "                   AND TABLE_NAME='" + tableName + "') " +
			          "           SELECT 1 AS res ELSE SELECT 0 AS res"
			        : "SELECT COUNT(*) AS res" +
			          "                   FROM dba_tables " +
			          "                   WHERE TABLE_NAME='" + tableName + "'";

			    decimal res = 0;
                using (OleDbDataReader rdr = command.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        // SELECT 1/0 comes back as a 32-bit integer, while COUNT(*) on the other
                        // branch is read as a decimal. The getter therefore follows the same isSql
                        // flag as the query text.
                        res = isSql ? rdr.GetInt32(0) : rdr.GetDecimal(0);
                    }
                }

                // No version table means the database is treated as new and stamped with
                // CurrentVersion, for example 96. UpdateDatabaseVersion then returns immediately
                // and no upgrade step runs.
                if (res == 0)
				{
					dbVersion = CurrentVersion;

					// ID is int on both branches; it is read back as Int32 on SQL Server and as
					// decimal otherwise.
					command.CommandText = "CREATE TABLE " + tableName + " (" +
										  "                ID int NOT NULL)";
					command.ExecuteNonQuery();

					// dbVersion holds a whole number with no fractional digits, so it formats as a
					// plain integer literal such as 96.
					command.CommandText = "INSERT INTO " + tableName + " (ID) VALUES (" + dbVersion + ")";
					command.ExecuteNonQuery();

				    // A freshly created SQL Server database always gets snapshot isolation
				    // switched on below; the other branch never does.
				    needsSnapshot = isSql;
				}
				else
				{
                    // Only the first row is read; any further rows are ignored.
                    command.CommandText = "SELECT ID AS ID FROM " + tableName;
                    using (OleDbDataReader rdr = command.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            dbVersion = isSql ? rdr.GetInt32(0) : rdr.GetDecimal(0);
                        }
                    }

                    // Existing SQL Server databases get snapshot isolation only at version 89 or
                    // below: 89 turns it on, while 90 skips it. The test uses the version as read,
                    // before any upgrade step has run.
                    needsSnapshot = isSql && dbVersion <= 89;
                }

                if (needsSnapshot)
                {
                    // The database name is wrapped in brackets with each ] doubled, so a name like
                    // a]b becomes [a]]b]. This statement runs before UpdateDatabaseVersion opens
                    // any transaction.
                    command.CommandText = "ALTER DATABASE [" + _connection.Database.Replace("]", "]]") + "] SET ALLOW_SNAPSHOT_ISOLATION ON";
                    command.ExecuteNonQuery();
                }

			}
			
			// Called after the using block has disposed the command, so each step creates its own
			// command and transaction on the same connection.
			UpdateDatabaseVersion(dbVersion);
		}

        /// <summary>
        /// Chain of equality tests rather than a switch. Each if compares against the counter the
        /// block above just advanced, so from version 93 it runs UpdateToVersion94, 95 and 96 in
        /// that order and ends at 96. A value of 0, above 96, or with a fraction matches no link
        /// and leaves the database untouched. Version 1 reaches UpdateToVersion2, which throws
        /// before any change. The local counter is not returned; UpdateToVersion3 to 6 write the
        /// stored version row themselves.
        /// </summary>
        private void UpdateDatabaseVersion(decimal dbVersion)
        {
            if (dbVersion == CurrentVersion)
            {
                return;
            }

            // Block order matters: each test reads the value set by the block above it, so moving
            // or dropping one block cuts the chain for every older database.
            if (dbVersion == 1)
            {
                UpdateToVersion2();
                dbVersion = 2;
            }

            if (dbVersion == 2)
            {
                UpdateToVersion3();
                dbVersion = 3;
            }

            if (dbVersion == 3)
            {
                UpdateToVersion4();
                dbVersion = 4;
            }

            if (dbVersion == 4)
            {
                UpdateToVersion5();
                dbVersion = 5;
            }

            if (dbVersion == 5)
            {
                UpdateToVersion6();
                dbVersion = 6;
            }
            if (dbVersion == 6)
            {
                UpdateToVersion7();
                dbVersion = 7;
            }
            if (dbVersion == 7)
            {
                UpdateToVersion8();
                dbVersion = 8;
            }
            if (dbVersion == 8)
            {
                UpdateToVersion9();
                dbVersion = 9;
            }
            if (dbVersion == 9)
            {
                UpdateToVersion10();
                dbVersion = 10;
            }
            if (dbVersion == 10)
            {
                UpdateToVersion11();
                dbVersion = 11;
            }
            if (dbVersion == 11)
            {
                UpdateToVersion12();
                dbVersion = 12;
            }
            if (dbVersion == 12)
            {
                UpdateToVersion13();
                dbVersion = 13;
            }
            if (dbVersion == 13)
            {
                UpdateToVersion14();
                dbVersion = 14;
            }
            if (dbVersion == 14)
            {
                UpdateToVersion15();
                dbVersion = 15;
            }
            if (dbVersion == 15)
            {
                UpdateToVersion16();
                dbVersion = 16;
            }
            if (dbVersion == 16)
            {
                UpdateToVersion17();
                dbVersion = 17;
            }
            if (dbVersion == 17)
            {
                UpdateToVersion18();
                dbVersion = 18;
            }
            if (dbVersion == 18)
            {
                UpdateToVersion19();
                dbVersion = 19;
            }
            if (dbVersion == 19)
            {
                UpdateToVersion20();
                dbVersion = 20;
            }
            if (dbVersion == 20)
            {
                UpdateToVersion21();
                dbVersion = 21;
            }
            if (dbVersion == 21)
            {
                UpdateToVersion22();
                dbVersion = 22;
            }
            if (dbVersion == 22)
            {
                UpdateToVersion23();
                dbVersion = 23;
            }

            if (dbVersion == 23)
            {
                UpdateToVersion24();
                dbVersion = 24;
            }

            if (dbVersion == 24)
            {
                UpdateToVersion25();
                dbVersion = 25;
            }

            if (dbVersion == 25)
            {
                UpdateToVersion26();
                dbVersion = 26;
            }

            if (dbVersion == 26)
            {
                UpdateToVersion27();
                dbVersion = 27;
            }

            if (dbVersion == 27)
            {
                UpdateToVersion28();
                dbVersion = 28;
            }

            if (dbVersion == 28)
            {
                UpdateToVersion29();
                dbVersion = 29;
            }

            if (dbVersion == 29)
            {
                UpdateToVersion30();
                dbVersion = 30;
            }

            if (dbVersion == 30)
            {
                UpdateToVersion31();
                dbVersion = 31;
            }

            if (dbVersion == 31)
            {
                UpdateToVersion32();
                dbVersion = 32;
            }

            if (dbVersion == 32)
            {
                UpdateToVersion33();
                dbVersion = 33;
            }

            if (dbVersion == 33)
            {
                UpdateToVersion34();
                dbVersion = 34;
            }

            if (dbVersion == 34)
            {
                UpdateToVersion35();
                dbVersion = 35;
            }

            if (dbVersion == 35)
            {
                UpdateToVersion36();
                dbVersion = 36;
            }

            if (dbVersion == 36)
            {
                UpdateToVersion37();
                dbVersion = 37;
            }

            if (dbVersion == 37)
            {
                UpdateToVersion38();
                dbVersion = 38;
            }

            if (dbVersion == 38)
            {
                UpdateToVersion39();
                dbVersion = 39;
            }

            if (dbVersion == 39)
            {
                UpdateToVersion40();
                dbVersion = 40;
            }

            if (dbVersion == 40)
            {
                UpdateToVersion41();
                dbVersion = 41;
            }

            if (dbVersion == 41)
            {
                UpdateToVersion42();
                dbVersion = 42;
            }

            if (dbVersion == 42)
            {
                UpdateToVersion43();
                dbVersion = 43;
            }

            if (dbVersion == 43)
            {
                UpdateToVersion44();
                dbVersion = 44;
            }

            if (dbVersion == 44)
            {
                UpdateToVersion45();
                dbVersion = 45;
            }

            if (dbVersion == 45)
            {
                UpdateToVersion46();
                dbVersion = 46;
            }

            if (dbVersion == 46)
            {
                UpdateToVersion47();
                dbVersion = 47;
            }

            if (dbVersion == 47)
            {
                UpdateToVersion48();
                dbVersion = 48;
            }

            if (dbVersion == 48)
            {
                UpdateToVersion49();
                dbVersion = 49;
            }

            if (dbVersion == 49)
            {
                UpdateToVersion50();
                dbVersion = 50;
            }

            if (dbVersion == 50)
            {
                UpdateToVersion51();
                dbVersion = 51;
            }

            if (dbVersion == 51)
            {
                UpdateToVersion52();
                dbVersion = 52;
            }

            if (dbVersion == 52)
            {
                UpdateToVersion53();
                dbVersion = 53;
            }

            if (dbVersion == 53)
            {
                UpdateToVersion54();
                dbVersion = 54;
            }

            if (dbVersion == 54)
            {
                UpdateToVersion55();
                dbVersion = 55;
            }

            if (dbVersion == 55)
            {
                UpdateToVersion56();
                dbVersion = 56;
            }

            if (dbVersion == 56)
            {
                UpdateToVersion57();
                dbVersion = 57;
            }

            if (dbVersion == 57)
            {
                UpdateToVersion58();
                dbVersion = 58;
            }

            if (dbVersion == 58)
            {
                UpdateToVersion59();
                dbVersion = 59;
            }

            if (dbVersion == 59)
            {
                UpdateToVersion60();
                dbVersion = 60;
            }

            if (dbVersion == 60)
            {
                UpdateToVersion61();
                dbVersion = 61;
            }

            if (dbVersion == 61)
            {
                UpdateToVersion62();
                dbVersion = 62;
            }

            if (dbVersion == 62)
            {
                UpdateToVersion63();
                dbVersion = 63;
            }

            if (dbVersion == 63)
            {
                UpdateToVersion64();
                dbVersion = 64;
            }

            if (dbVersion == 64)
            {
                UpdateToVersion65();
                dbVersion = 65;
            }

            if (dbVersion == 65)
            {
                UpdateToVersion66();
                dbVersion = 66;
            }

            if (dbVersion == 66)
            {
                UpdateToVersion67();
                dbVersion = 67;
            }

            if (dbVersion == 67)
            {
                UpdateToVersion68();
                dbVersion = 68;
            }

            if (dbVersion == 68)
            {
                UpdateToVersion69();
                dbVersion = 69;
            }

            if (dbVersion == 69)
            {
                UpdateToVersion70();
                dbVersion = 70;
            }

            if (dbVersion == 70)
            {
                UpdateToVersion71();
                dbVersion = 71;
            }

            if (dbVersion == 71)
            {
                UpdateToVersion72();
                dbVersion = 72;
            }

            if (dbVersion == 72)
            {
                UpdateToVersion73();
                dbVersion = 73;
            }

            if (dbVersion == 73)
            {
                UpdateToVersion74();
                dbVersion = 74;
            }

            if (dbVersion == 74)
            {
                UpdateToVersion75();
                dbVersion = 75;
            }

            if (dbVersion == 75)
            {
                UpdateToVersion76();
                dbVersion = 76;
            }

            if (dbVersion == 76)
            {
                UpdateToVersion77();
                dbVersion = 77;
            }

            if (dbVersion == 77)
            {
                UpdateToVersion78();
                dbVersion = 78;
            }

            if (dbVersion == 78)
            {
                UpdateToVersion79();
                dbVersion = 79;
            }

            if (dbVersion == 79)
            {
                UpdateToVersion80();
                dbVersion = 80;
            }

            if (dbVersion == 80)
            {
                UpdateToVersion81();
                dbVersion = 81;
            }
            if (dbVersion == 81)
            {
                UpdateToVersion82();
                dbVersion = 82;
            }
            if (dbVersion == 82)
            {
                UpdateToVersion83();
                dbVersion = 83;
            }
            if (dbVersion == 83)
            {
                UpdateToVersion84();
                dbVersion = 84;
            }
            if (dbVersion == 84)
            {
                UpdateToVersion85();
                dbVersion = 85;
            }
            if (dbVersion == 85)
            {
                UpdateToVersion86();
                dbVersion = 86;
            }
            if (dbVersion == 86)
            {
                UpdateToVersion87();
                dbVersion = 87;
            }
            if (dbVersion == 87)
            {
                UpdateToVersion88();
                dbVersion = 88;
            }

            if (dbVersion == 88)
            {
                UpdateToVersion89();
                dbVersion = 89;
            }

            // For SQL Server databases at 89 or below, this step runs after snapshot isolation has
            // already been enabled.
            if (dbVersion == 89)
            {
                UpdateToVersion90();
                dbVersion = 90;
            }

            if (dbVersion == 90)
            {
                UpdateToVersion91();
                dbVersion = 91;
            }

            if (dbVersion == 91)
            {
                UpdateToVersion92();
                dbVersion = 92;
            }

            if (dbVersion == 92)
            {
                UpdateToVersion93();
                dbVersion = 93;
            }

            if (dbVersion == 93)
            {
                UpdateToVersion94();
                dbVersion = 94;
            }

            if (dbVersion == 94)
            {
                UpdateToVersion95();
                dbVersion = 95;
            }

            // Last link: it assigns CurrentVersion rather than a literal, so the counter ends at
            // 96 only while the constant is 96.
            if (dbVersion == 95)
            {
                UpdateToVersion96();
                dbVersion = CurrentVersion;
            }
        }

        /// <summary>
        /// Version 1 cannot be upgraded. The message tells the user to delete the Briefcase
        /// database and create it again. The exception is not caught here or in
        /// CheckDatabaseVersionAndUpdateDatabase, so it reaches their caller with nothing changed.
        /// </summary>
        private void UpdateToVersion2()
        {
            throw new Exception("Конвертация до версии 2 не поддерживается! Удалите и создайте заново базу Briefcase!");
        }

		/// <summary>
		/// Adds the Collision table, three nullable text columns on MobileChiefSettings, and a
		/// nullable Due column on Department, Rubric and DocumentGroup. If any statement throws,
		/// the using block disposes the uncommitted transaction and it rolls back. The Version row
		/// then stays at 2 and the whole step runs again next time.
		/// </summary>
		private void UpdateToVersion3()
		{
			using (var transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
			{
				using (var command = _connection.CreateCommand())
				{
					// OleDb requires every command executed while a local transaction is pending
					// to have that transaction assigned; without this line ExecuteNonQuery throws.
					command.Transaction = transaction;

                    // Id is an nvarchar(255) clustered primary key, so a duplicate Id is rejected
                    // on insert.
                    command.CommandText = 
      "CREATE TABLE [dbo].[Collision](" +
        "[Id] [nvarchar](255) NOT NULL," +
        "[Adressee] [nvarchar](255) NULL," +
        "[Title] [nvarchar](255) NULL," +
        "[Text] [nvarchar](max) NULL," +
        "[Changed] [datetime] NULL," +
    "PRIMARY KEY CLUSTERED " +
    "(" +
        "[Id] ASC" +
    ")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]" +
    ") ON [PRIMARY]";

					command.ExecuteNonQuery();

                    // The added columns are nullable and have no defaults, so existing rows simply
                    // get NULL in them.
                    command.CommandText =
"ALTER TABLE [dbo].[MobileChiefSettings] WITH NOCHECK" +
"    ADD " +
"    [IniPath]       NVARCHAR (255) NULL," +
"    [DeloLogin]       NVARCHAR (255) NULL," +
"    [DeloPassword]       NVARCHAR (255) NULL";

					command.ExecuteNonQuery();

                    command.CommandText =
"ALTER TABLE [dbo].[Department] WITH NOCHECK" +
"    ADD " +
"    [Due]       NVARCHAR (255) NULL";

					command.ExecuteNonQuery();

                    command.CommandText =
"ALTER TABLE [dbo].[Rubric] WITH NOCHECK" +
"    ADD " +
"    [Due]       NVARCHAR (255) NULL";

                    command.ExecuteNonQuery();

                    command.CommandText =
"ALTER TABLE [dbo].[DocumentGroup] WITH NOCHECK" +
"    ADD " +
"    [Due]       NVARCHAR (255) NULL";

                    command.ExecuteNonQuery();


					// обновим версию базы Briefcase
					command.CommandText = "UPDATE Version SET ID=3";
					// Runs inside the same transaction as the DDL, so the stored version and the
					// schema change commit together. It targets the Version table, the SQL Server
					// name chosen in CheckDatabaseVersionAndUpdateDatabase, matching the T-SQL
					// used throughout this step.
					command.ExecuteNonQuery();
				}

				// Commit comes only after every statement has succeeded; leaving the using block
				// without it rolls everything back.
				transaction.Commit();
			}
		}

        /// <summary>
        /// Adds a nullable integer State column to Collision and sets it to 0 on every existing
        /// row. This happens in one serializable transaction together with the version bump to 4.
        /// </summary>
        private void UpdateToVersion4()
        {
            using (var transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    command.CommandText =
"ALTER TABLE [dbo].[Collision] WITH NOCHECK" +
"    ADD " +
"    [State]       INT            NULL";

                    command.ExecuteNonQuery();

                    // Runs as its own command after the ALTER, so the State column already exists
                    // when this statement is compiled. Only existing rows are set; later inserts
                    // get NULL unless they supply State.
                    command.CommandText = 
"UPDATE [dbo].[Collision] SET State=0";
				     command.ExecuteNonQuery();

                    // обновим версию базы Briefcase
                    command.CommandText = "UPDATE Version SET ID=4";
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Creates UserPhoto with a uniqueidentifier key and a binary image column, indexes it on
        /// UserId and UserType, and adds a nullable SendParcels bit to Worker. It then sets the
        /// version to 5, all in one transaction.
        /// </summary>
        private void UpdateToVersion5()
        {
            using (var transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    command.CommandText =
      "CREATE TABLE [dbo].[UserPhoto](" +
        "[Id] [uniqueidentifier] NOT NULL," +
        "[Image] [varbinary](max) NULL," +
        "[Changed] [datetime] NULL," +
        "[UserType] [nvarchar](255) NULL," +
        "[UserId] [int] NULL," +
    "PRIMARY KEY CLUSTERED " +
    "(" +
        "[Id] ASC" +
    ")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]" +
    ") ON [PRIMARY]";

                    command.ExecuteNonQuery();

                    // The index is not declared UNIQUE, so several photos may share the same
                    // UserId.
                    command.CommandText =
"CREATE NONCLUSTERED INDEX [user_id_idx] ON [dbo].[UserPhoto] " +
"(" +
"	[UserId] ASC" +
")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";

                    command.ExecuteNonQuery();

                    command.CommandText =
"CREATE NONCLUSTERED INDEX [user_type_idx] ON [dbo].[UserPhoto] " +
"(" +
"	[UserType] ASC" +
")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";

                    command.ExecuteNonQuery();

                    // SendParcels is nullable with no default, so existing Worker rows read NULL
                    // rather than false.
                    command.CommandText =
"ALTER TABLE [dbo].[Worker] WITH NOCHECK" +
"    ADD " +
"    [SendParcels]       BIT NULL";

                    command.ExecuteNonQuery();

                    // обновим версию базы Briefcase
                    command.CommandText = "UPDATE Version SET ID=5";
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Creates SocketMessage keyed by uniqueidentifier, with separate non-unique indexes on
        /// Sender, Receiver and Changed, then sets the version to 6.
        /// </summary>
        private void UpdateToVersion6()
        {
            using (var transaction = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;

                    command.CommandText =
      "CREATE TABLE [dbo].[SocketMessage](" +
        "[Id] [uniqueidentifier] NOT NULL," +
        "[Text] [nvarchar](255) NULL," +
        "[Sender] [nvarchar](255) NULL," +
        "[Receiver] [nvarchar](255) NULL," +
        "[Changed] [datetime] NULL," +
    "PRIMARY KEY CLUSTERED " +
    "(" +
        "[Id] ASC" +
    ")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]" +
    ") ON [PRIMARY]";

                    command.ExecuteNonQuery();

                    command.CommandText =
"CREATE NONCLUSTERED INDEX [sender_idx] ON [dbo].[SocketMessage] " +
"(" +
"	[Sender] ASC" +
")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";

                    command.ExecuteNonQuery();

                    command.CommandText =
"CREATE NONCLUSTERED INDEX [receiver_idx] ON [dbo].[SocketMessage] " +
"(" +
"	[Receiver] ASC" +
")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";

                    command.ExecuteNonQuery();

                    command.CommandText =
"CREATE NONCLUSTERED INDEX [changed_idx] ON [dbo].[SocketMessage] " +
"(" +
"	[Changed] ASC" +
")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";

                    command.ExecuteNonQuery();

                    // обновим версию базы Briefcase
                    command.CommandText = "UPDATE Version SET ID=6";
                    command.ExecuteNonQuery();
                }

                // Commits the table, its three indexes and the version 6 row together; if any of
                // them failed, none remain.
                transaction.Commit();
            }
        }
	}
}
