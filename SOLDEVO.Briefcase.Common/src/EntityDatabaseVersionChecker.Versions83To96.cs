/*
 * Migrates the database schema one version at a time, from 83 up to 96, with each
 * UpdateToVersionNN method running its data and DDL changes through the shared _connection. Every
 * method derives a dialect flag from the connection string and picks column types and the version
 * table name from it. It then opens a Serializable transaction, attaches one command to it, runs
 * its statements in sequence, writes its own number to the version table and commits. Later steps
 * depend on schema left by earlier ones, so they only work in ascending order: 86 rebuilds the
 * table 85 creates, and 87, 88 and 93 touch columns added before them.
 */
using System.Data;
using System.Data.OleDb;

namespace SOLDEVO.Briefcase.Common
{
    public partial class EntityDatabaseVersionChecker
    {
        private void UpdateToVersion83()
        {
            // usingSqlite is true exactly when the connection string begins with
            // Provider=SQLOLEDB. That branch gets nvarchar, INT, datetime and ALTER COLUMN syntax,
            // and every other provider gets NVARCHAR2, NUMBER, TIMESTAMP, NCLOB and MODIFY. The
            // test is case-sensitive, so a string beginning with provider=sqloledb takes the other
            // branch.
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            // With the flag set, the version number is kept in a table named Version, otherwise in
            // BCASE_VERSION. The closing UPDATE has no WHERE, so every row of that table receives
            // the new ID.
            if (usingSqlite)
            {
                tableName = "Version ";
            }
            // One transaction per step: an unhandled exception leaves the using block before
            // Commit, so the transaction is disposed without being committed, which rolls it back,
            // and the version stamp is never written.
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    // The command has to be given the transaction explicitly; executing a command
                    // without it on a connection with a pending transaction fails.
                    cmd.Transaction = tx;
                    
                    // Shifts Parcel states 6 through 11 up by one, working from the top down so
                    // each row moves only once. Bottom-up, a row at 6 would become 7, then 8, and
                    // so on up to 12. Top-down, a row at 6 is touched only by the last statement,
                    // after the 7s have already moved to 8. Rows below 6 or already at 12 are not
                    // changed, and no row is left at 6.
                    cmd.CommandText = @"UPDATE Parcel SET State=12 WHERE State=11";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE Parcel SET State=11 WHERE State=10";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE Parcel SET State=10 WHERE State=9";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE Parcel SET State=9 WHERE State=8";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE Parcel SET State=8 WHERE State=7";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE Parcel SET State=7 WHERE State=6";
                    cmd.ExecuteNonQuery();                    

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=83";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion84()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version ";
            }
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // Adds a nullable SendResolutionForwards column to Chief, as CHAR(1) on the
                    // non-flag branch and as the type named soldevo on the flag branch. Steps 92
                    // and 93 later add and retype this same column as an integer.
                    cmd.CommandText = @"ALTER TABLE Chief
    ADD 
   SendResolutionForwards " + (usingSqlite ? "soldevo" : "CHAR(1)") + " NULL";
                    cmd.ExecuteNonQuery();
                                     

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=84";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion85()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version ";
            }
            // Each type fragment carries its own surrounding spaces, so it can be spliced directly
            // between a column name and NULL.
            string nvarchar = usingSqlite ? " nvarchar (255) " : " NVARCHAR2(255) ";
            string intType = usingSqlite ? " INT " : " NUMBER(10) ";
            string datetimeType = usingSqlite ? " datetime " : " TIMESTAMP ";            
            
            // The key fragment closes the column list with its own ')', so the CREATE TABLE text
            // ends inside it. The flag branch makes the key CLUSTERED, and the other names the
            // constraint ID_pk.
            string keyFixPart = usingSqlite ? " PRIMARY KEY CLUSTERED (ID ASC, Idx ASC, Cnt ASC)) " : " CONSTRAINT ID_pk PRIMARY KEY (ID, Idx, Cnt)) ";

            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // Here FilePart is keyed by the triple Id, Idx, Cnt; step 86 replaces this
                    // layout.
                    cmd.CommandText = @"CREATE TABLE FilePart (
	Id " + nvarchar + @" NOT NULL,
	Idx " + intType + @" NOT NULL,
	Cnt " + intType + @" NOT NULL,
	Sent " + (usingSqlite ? "soldevo" : "CHAR(1)") + @" NULL,
	Changed " + datetimeType + @" NULL,
    " + keyFixPart;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=85";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion86()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version ";
            }
            string nvarchar = usingSqlite ? " nvarchar (255) " : " NVARCHAR2(255) ";
            string intType = usingSqlite ? " INT " : " NUMBER(10) ";
            string datetimeType = usingSqlite ? " datetime " : " TIMESTAMP "; 
            string keyFixPart = usingSqlite ? " PRIMARY KEY CLUSTERED (ID ASC, Idx ASC, Cnt ASC, Addressee ASC)) " : " CONSTRAINT ID_pk PRIMARY KEY (ID, Idx, Cnt, Addressee)) ";
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // The table is dropped and created again, so every row stored in FilePart at
                    // version 85 is lost. The new key adds Addressee as a fourth NOT NULL column.
                    cmd.CommandText = @"DROP TABLE FilePart";
                    cmd.ExecuteNonQuery();

                    // Lg is a 64-bit integer (BIGINT or NUMBER(19)), and Path is unbounded text
                    // (NVARCHAR(MAX) or NCLOB).
                    cmd.CommandText = @"CREATE TABLE FilePart (
	Id " + nvarchar + @" NOT NULL,
	Idx " + intType + @" NOT NULL,
	Cnt " + intType + @" NOT NULL,
    Addressee " + nvarchar + @" NOT NULL,
	Sent " + (usingSqlite ? "soldevo" : "CHAR(1)") + @" NULL,
	SourceId " + nvarchar + @" NULL,
	Lg " + (usingSqlite ? "BIGINT" : "NUMBER(19)") + @" NULL,
	Path " + (usingSqlite ? "NVARCHAR(MAX)" : "NCLOB") + @" NULL,
	Changed " + datetimeType + @" NULL,
    " + keyFixPart;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=86";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion87()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version ";
            }
            string nvarchar = usingSqlite ? " nvarchar (255) " : " NVARCHAR2(255) ";
            string intType = usingSqlite ? " INT " : " NUMBER(10) ";
            string datetimeType = usingSqlite ? " datetime " : " TIMESTAMP "; 
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // Priority is FLOAT on both branches, so no dialect switch is needed.
                    cmd.CommandText = @"ALTER TABLE FilePart ADD
	Priority FLOAT NULL";
                    cmd.ExecuteNonQuery();

                    // The flag branch lists the new columns bare after ADD, while the other wraps
                    // the whole list in parentheses, matching each dialect's form for adding
                    // several columns at once.
                    cmd.CommandText = @"ALTER TABLE SocketMessage ADD " + (usingSqlite ? "" : "(") + @"
	Priority FLOAT NULL,
    Count " + intType + @" NULL,
	ParcelId " + nvarchar + @" NULL,
	Sent " + datetimeType + @" NULL,
	FPId " + nvarchar + @" NULL,
	FPIdx " + intType + @" NULL,
	FPCnt " + intType + @" NULL,
    FPAddressee " + nvarchar + @" NULL" + (usingSqlite ? "" : ")");
                    cmd.ExecuteNonQuery();

                    // This constraint must come after both the column ADD above and the
                    // four-column key built in 86, because it points FPId, FPIdx, FPCnt and
                    // FPAddressee at exactly that key. Existing SocketMessage rows are not checked
                    // against it, since their new columns are NULL.
                    cmd.CommandText = @"ALTER TABLE SocketMessage ADD  CONSTRAINT FK_FilePart FOREIGN KEY (FPId, FPIdx, FPCnt, FPAddressee)
REFERENCES FilePart (Id, Idx, Cnt, Addressee)";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=87";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion88()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version ";
            }
            string intType = usingSqlite ? " INT " : " NUMBER(10) ";
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // The index is on SourceId, a column that only exists since step 86.
                    cmd.CommandText = @"CREATE INDEX src_id_idx ON FilePart (SourceId)";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE SocketMessage ADD
    Errors " + intType + @" NULL";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=88";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion89()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version";
            }
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // Adds a nullable Jailbroken column to USR, typed the same way as
                    // SendResolutionForwards in 84 and Sent in 85.
                    cmd.CommandText = @"ALTER TABLE USR
    ADD 
   Jailbroken                     " + (usingSqlite ? "soldevo" : "CHAR(1)") + " NULL";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE LogMessage
	ADD
	AppState " + (usingSqlite ? " INT " : " NUMBER(10) ") + @" NULL";
                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=89";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion90()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version";
            }
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // Step 90 changes no schema and only advances the stored version number.
                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=90";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion91()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version";
            }
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    cmd.CommandText = @"ALTER TABLE LogMessage
	ADD
	AppState " + (usingSqlite ? " INT " : " NUMBER(10) ") + @" NULL";
                    // Any exception from adding AppState is caught and discarded, so the version
                    // still moves to 91 whether or not the column was added.
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Exception)
                    {
                    }
                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=91";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion92()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version";
            }
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    cmd.CommandText = @"ALTER TABLE Chief
	ADD
	SendResolutionForwards " + (usingSqlite ? " INT " : " NUMBER(10) ") + @" NULL";
                    // Chief already received SendResolutionForwards in 84, and an ADD of an
                    // existing column name fails. The empty catch lets the step continue and stamp
                    // 92 either way.
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Exception)
                    {

                    }

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=92";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion93()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version";
            }
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // Retypes SendResolutionForwards to a nullable integer, using ALTER COLUMN on
                    // the flag branch and MODIFY on the other. As in 92, a failure here is
                    // ignored.
                    cmd.CommandText = @"ALTER TABLE Chief
	                    " + (usingSqlite ? " ALTER COLUMN SendResolutionForwards INT " : " MODIFY SendResolutionForwards NUMBER(10) ") + @" NULL";
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Exception)
                    {

                    }

                    // These six ALTERs widen Annotation, Note, Summary and Resume of BC_Document,
                    // and Summary and Resume of BC_Task, to unbounded text. Unlike the retype
                    // above they are not guarded, so any failure aborts and rolls back the whole
                    // step.
                    cmd.CommandText = @"ALTER TABLE BC_Document " + (usingSqlite ?
                        "ALTER COLUMN Annotation NVARCHAR(MAX)" : "MODIFY Annotation NCLOB");
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE BC_Document " + (usingSqlite ?
                        "ALTER COLUMN Note NVARCHAR(MAX)" : "MODIFY Note NCLOB");
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE BC_Document " + (usingSqlite ?
                        "ALTER COLUMN Summary NVARCHAR(MAX)" : "MODIFY Summary NCLOB");
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE BC_Document " + (usingSqlite ?
                        "ALTER COLUMN Resume NVARCHAR(MAX)" : "MODIFY Resume NCLOB");
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE BC_Task " + (usingSqlite ?
                        "ALTER COLUMN Summary NVARCHAR(MAX)" : "MODIFY Summary NCLOB");
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE BC_Task " + (usingSqlite ?
                       "ALTER COLUMN Resume NVARCHAR(MAX)" : "MODIFY Resume NCLOB");
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=93";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion94()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version";
            }
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // The four nullable MobileChiefSettings columns are added one per statement,
                    // which avoids the dialect-specific multi-column form used in 87.
                    cmd.CommandText = @"ALTER TABLE MobileChiefSettings ADD SocketPort " + (usingSqlite ? " INT " : " NUMBER(10) ") + @" NULL";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE MobileChiefSettings ADD UseWss " + (usingSqlite ? "soldevo" : "CHAR(1)") + @" NULL";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE MobileChiefSettings ADD WssPath " + (usingSqlite ? "NVARCHAR(255)" : "NVARCHAR2(255)") + @" NULL";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"ALTER TABLE MobileChiefSettings ADD WssPassword " + (usingSqlite ? "NVARCHAR(255)" : "NVARCHAR2(255)") + @" NULL";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=94";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion95()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version";
            }
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // Adds one more nullable text column to MobileChiefSettings, next to the Wss
                    // columns from 94.
                    cmd.CommandText = @"ALTER TABLE MobileChiefSettings ADD WssCn " + (usingSqlite ? "NVARCHAR(255)" : "NVARCHAR2(255)") + @" NULL";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=95";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private void UpdateToVersion96()
        {
            bool usingSqlite = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string tableName = "BCASE_VERSION";
            if (usingSqlite)
            {
                tableName = "Version";
            }
            using (var tx = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tx;

                    // BC_Task gains a nullable integer Weight; this is the same table whose
                    // Summary and Resume were widened in 93.
                    cmd.CommandText = @"ALTER TABLE BC_Task ADD Weight " + (usingSqlite ? " INT " : " NUMBER(10) ") + @" NULL";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"UPDATE " + tableName + " SET ID=96";
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }
    }
}
