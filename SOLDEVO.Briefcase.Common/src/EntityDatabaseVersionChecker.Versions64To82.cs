/*
 * Brings the Briefcase database schema forward one version at a time, from version 64 to version
 * 82, with one private step method per version. Each step decides the SQL dialect from the
 * connection string. The SQL Server branch uses types such as bit, INT, nvarchar and
 * UNIQUEIDENTIFIER, and the other branch uses CHAR(1), NUMBER, NVARCHAR2, RAW(16) and NCLOB. A
 * step runs its DDL or data changes on `_connection` inside a transaction and ends by writing its
 * own number into the version table, so the schema change and the version mark commit together or
 * not at all. Steps 73, 77 and 80 also read from `_deloDbConnection`, and they return without
 * doing anything when that connection is null. Later steps use tables and columns that earlier
 * steps create: 70 uses the table made in 67, 73 fills the column added in 72, 77 fills the one
 * added in 76, and 80 fills the one added in 79. So the steps only work in ascending order.
 */
using System;
using System.Data;
using System.Data.OleDb;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using log4net;



using System.Collections.Generic;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Проверяет состояние базы данных.
    /// </summary>
    public partial class EntityDatabaseVersionChecker
    {
        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion64()
        {
            // A case-sensitive prefix test picks the dialect. Only a connection string that begins
            // exactly with "Provider=SQLOLEDB" gets the SQL Server syntax, and any other provider
            // string, including one with different casing or a leading space, gets the
            // NUMBER/NVARCHAR2/RAW syntax.
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            // The name is pasted straight after "UPDATE ", so the statements come out as "UPDATE
            // Version  SET ID=64" or "UPDATE BCASE_VERSION SET ID=64". The trailing space on
            // "Version " only adds a second blank.
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            // Every statement of the step runs in this one serializable transaction. If any
            // ExecuteNonQuery throws, control leaves the using block before Commit, and disposing
            // the transaction rolls it back, so the version row keeps its old number.
            using(OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using(OleDbCommand cmd = _connection.CreateCommand())
                {
                	// OleDb refuses to run a command on a connection with a pending local
                	// transaction unless the command's Transaction is set, so each command in this
                	// class is tied to its transaction before it executes.
                	cmd.Transaction = tran;
                	// Creating the index fails if docid_idx already exists, which aborts the whole
                	// step. So this step can only run once per database.
                	cmd.CommandText = "CREATE INDEX docid_idx ON BC_LINK (DocumentId)";
                	cmd.ExecuteNonQuery();
                    // With no WHERE clause, every row of the version table is set to 64. The
                    // version is recorded as the last statement, after the schema change it stands
                    // for has succeeded.
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=64";
                    cmd.ExecuteNonQuery();
                }

                // Commit is reached only when every statement above has succeeded.
                tran.Commit();
            }
        }
        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion65()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using(OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using(OleDbCommand cmd = _connection.CreateCommand())
                {
                	cmd.Transaction = tran;
                	// The column is added with no NULL or NOT NULL clause, so the database's
                	// default nullability applies. Steps 69, 71 and 81 spell out NULL for their
                	// flag columns.
                	cmd.CommandText = "ALTER TABLE SOCKETMESSAGE ADD Received " + (sqlserver ? "bit" : "CHAR(1)");
                	cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=65";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }
        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion66()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";
            // The type fragments carry their own leading and trailing blanks so they can be
            // concatenated between column names and "NULL" without any extra spacing.
            string STRING_TYPE_NAME = sqlserver ? " nvarchar (255) " : " NVARCHAR2(255) ";
            string DATE_TIME_TYPE_NAME = sqlserver ? " datetime " : " TIMESTAMP ";
            string INT_TYPE_NAME = sqlserver ? " INT " : " NUMBER(10) ";
            // PK_STRING also supplies the closing parenthesis of the column list. A table text
            // therefore ends with it, as in "State  INT  NULL,\r\n     PRIMARY KEY CLUSTERED (ID
            // ASC)) ", and needs no separate ")".
            string PK_STRING = sqlserver ? " PRIMARY KEY CLUSTERED (ID ASC)) " : " CONSTRAINT ID_pk PRIMARY KEY (ID)) ";
            // Same as PK_STRING but keyed on the UID column. Only InvitedUser uses it.
            string PK_STRING_UID = sqlserver ? " PRIMARY KEY CLUSTERED (UID ASC)) " : " CONSTRAINT UID_pk PRIMARY KEY (UID)) ";
            using(OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using(OleDbCommand cmd = _connection.CreateCommand())
                {
                	cmd.Transaction = tran;
                	// The old meeting tables are dropped with Attachment first and Meeting last,
                	// so each table holding a reference to Meeting is gone before Meeting is
                	// dropped. Every DROP fails if its table is absent, which rolls the step back.
                	cmd.CommandText = "DROP TABLE Attachment";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "DROP TABLE MeetingPoint";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "DROP TABLE InvitedUsers";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "DROP TABLE OtherInvitees";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "DROP TABLE Meeting";
                	cmd.ExecuteNonQuery();
                	// Meeting is keyed by a GUID. The SQL Server branch uses a plain
                	// UNIQUEIDENTIFIER, and the other branch uses a 16-byte RAW that defaults to
                	// SYS_GUID() when no value is inserted.
                	cmd.CommandText = "CREATE TABLE Meeting (\r\n" +
                        "	Id " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	Title " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	Location " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	MDate " + DATE_TIME_TYPE_NAME +" NULL,\r\n" +
                        "	Changed " + DATE_TIME_TYPE_NAME +" NULL,\r\n" +
                        "	State " + INT_TYPE_NAME +" NULL,\r\n" +
                        "    " + PK_STRING;
                	cmd.ExecuteNonQuery();
                	// MeetingPoint has two GUID columns, Meeting and MeetingId. The two ALTER
                	// statements below give each of them its own foreign key to Meeting.Id.
                	cmd.CommandText = "CREATE TABLE MeetingPoint (\r\n" +
                        "	Id " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	Title " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	Meeting " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NULL,\r\n" +
                        "	MeetingId " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NULL,\r\n" +
                        "	Position " + INT_TYPE_NAME +" NULL,\r\n" +
                        "    " + PK_STRING;
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE MeetingPoint ADD CONSTRAINT FK_MP_MID FOREIGN KEY(MeetingId)\r\n" +
                        "REFERENCES Meeting (Id)";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE MeetingPoint ADD CONSTRAINT FK_MP_M FOREIGN KEY(Meeting)\r\n" +
                        "REFERENCES Meeting (Id)";
                	cmd.ExecuteNonQuery();
                	// InvitedUser is keyed by Uid through PK_STRING_UID. Its Id column is a plain
                	// nullable string and is not the key. The link tables below reference this
                	// table by UID.
                	cmd.CommandText = "CREATE TABLE InvitedUser (\r\n" +
                        "	Uid " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	Usr_Id " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NULL,\r\n" +
                        "	Name " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	Email " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	Surname " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	Id " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	Post " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "" + PK_STRING_UID;
                	cmd.ExecuteNonQuery();
                	// This foreign key points to USR(User_Id), so that table must already exist or
                	// this statement aborts the step.
                	cmd.CommandText = "ALTER TABLE InvitedUser ADD CONSTRAINT FK_IU_USR FOREIGN KEY(Usr_Id)\r\n" +
                        "REFERENCES USR (User_Id)";
                	cmd.ExecuteNonQuery();
                	// MT_Chairmen is an ordered link table. Each row puts one InvitedUser (elt) at
                	// one Position in one meeting. The composite key (MeetingId, Position) allows
                	// one entry per position per meeting, but the same user may fill several
                	// positions.
                	cmd.CommandText = "CREATE TABLE MT_Chairmen (\r\n" +
                        "	MeetingId " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	elt " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	Position " + INT_TYPE_NAME +" NOT NULL,\r\n" +
                        "" + (sqlserver ? "PRIMARY KEY CLUSTERED (MeetingId ASC, Position ASC)" : "CONSTRAINT MT_C_ID_pk PRIMARY KEY (MeetingId, Position)") + ")";
                	cmd.ExecuteNonQuery();
                	// The link tables get their foreign keys only after both Meeting and
                	// InvitedUser exist, which is why every CREATE TABLE is followed by its ALTER
                	// statements and not the other way round.
                	cmd.CommandText = "ALTER TABLE MT_Chairmen ADD CONSTRAINT FK_MT_CRM_MTID FOREIGN KEY(MeetingId)\r\n" +
                        "REFERENCES Meeting (ID)";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE MT_Chairmen ADD CONSTRAINT FK_MT_CRM_IUID FOREIGN KEY(elt)\r\n" +
                        "REFERENCES InvitedUser (UID)";
                	cmd.ExecuteNonQuery();
                	// MT_Invitees and MT_Secretary repeat the MT_Chairmen layout and key,
                	// differing only in constraint names.
                	cmd.CommandText = "CREATE TABLE MT_Invitees (\r\n" +
                        "	MeetingId " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	elt " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	Position " + INT_TYPE_NAME +" NOT NULL,\r\n" +
                        "" + (sqlserver ? "PRIMARY KEY CLUSTERED (MeetingId ASC, Position ASC)" : "CONSTRAINT MT_I_ID_pk PRIMARY KEY (MeetingId, Position)") + ")";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE MT_Invitees ADD CONSTRAINT FK_MT_INV_MTID FOREIGN KEY(MeetingId)\r\n" +
                        "REFERENCES Meeting (ID)";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE MT_Invitees ADD CONSTRAINT FK_MT_INV_IUID FOREIGN KEY(elt)\r\n" +
                        "REFERENCES InvitedUser (UID)";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "CREATE TABLE MT_Secretary (\r\n" +
                        "	MeetingId " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	elt " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	Position " + INT_TYPE_NAME +" NOT NULL,\r\n" +
                        "" + (sqlserver ? "PRIMARY KEY CLUSTERED (MeetingId ASC, Position ASC)" : "CONSTRAINT MT_S_ID_pk PRIMARY KEY (MeetingId, Position)") + ")";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE MT_Secretary ADD CONSTRAINT FK_MT_SEC_MTID FOREIGN KEY(MeetingId)\r\n" +
                        "REFERENCES Meeting (ID)";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE MT_Secretary ADD CONSTRAINT FK_MT_SEC_IUID FOREIGN KEY(elt)\r\n" +
                        "REFERENCES InvitedUser (UID)";
                	cmd.ExecuteNonQuery();
                	// MTP_Responsible is the same ordered link layout, but it hangs off
                	// MeetingPoint instead of Meeting, so its key is (MeetingPointId, Position).
                	cmd.CommandText = "CREATE TABLE MTP_Responsible (\r\n" +
                        "	MeetingPointId " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	elt " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	Position " + INT_TYPE_NAME +" NOT NULL,\r\n" +
                        "" + (sqlserver ? "PRIMARY KEY CLUSTERED (MeetingPointId ASC, Position ASC)" : "CONSTRAINT MTP_R_ID_pk PRIMARY KEY (MeetingPointId, Position)") + ")";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE MTP_Responsible ADD CONSTRAINT FK_MTPR_MP_MTPID FOREIGN KEY(MeetingPointId)\r\n" +
                        "REFERENCES MeetingPoint (ID)";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE MTP_Responsible ADD CONSTRAINT FK_MTPR_IU_UID FOREIGN KEY(elt)\r\n" +
                        "REFERENCES InvitedUser (UID)";
                	cmd.ExecuteNonQuery();
                	// Attachment is recreated last because it references Meeting, MeetingPoint and
                	// News. Size and PdfSize use BIGINT or NUMBER(19) to hold 64-bit byte counts.
                	cmd.CommandText = "CREATE TABLE Attachment (\r\n" +
                        "	Id " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NOT NULL,\r\n" +
                        "	Title " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	FileName " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	Size " + (sqlserver ? "BIGINT" : "NUMBER(19)") +" NULL,\r\n" +
                        "	Checksum " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	PdfFileName " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	PdfSize " + (sqlserver ? "BIGINT" : "NUMBER(19)") +" NULL,\r\n" +
                        "	PdfChecksum " + STRING_TYPE_NAME +" NULL,\r\n" +
                        "	NewsId " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NULL,\r\n" +
                        "	MeetingId " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NULL,\r\n" +
                        "	MeetingPointId " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NULL,\r\n" +
                        "" + PK_STRING;
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE Attachment ADD CONSTRAINT FK_ATT_MT_MTID FOREIGN KEY(MeetingId)\r\n" +
                        "REFERENCES Meeting (ID)";
                	cmd.ExecuteNonQuery();
                	cmd.CommandText = "ALTER TABLE Attachment ADD CONSTRAINT FK_ATT_MTP_MTPID FOREIGN KEY(MeetingPointId)\r\n" +
                        "REFERENCES MeetingPoint (ID)";
                	cmd.ExecuteNonQuery();
                	// News must already exist for this foreign key. The step never creates News.
                	cmd.CommandText = "ALTER TABLE Attachment ADD CONSTRAINT FK_ATT_NS_NSID FOREIGN KEY(NewsId)\r\n" +
                        "REFERENCES News (ID)";
                	cmd.ExecuteNonQuery();
                    // The version mark is written only after all drops, creates and constraints
                    // have succeeded inside the same transaction.
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=66";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion67()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";
            string STRING_TYPE_NAME = sqlserver ? " nvarchar (255) " : " NVARCHAR2(255) ";
            string DATE_TIME_TYPE_NAME = sqlserver ? " datetime " : " TIMESTAMP ";
            string INT_TYPE_NAME = sqlserver ? " INT " : " NUMBER(10) ";
            string PK_STRING = sqlserver ? " PRIMARY KEY CLUSTERED (ID ASC)) " : " CONSTRAINT ID_pk PRIMARY KEY (ID)) ";

            using(OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using(OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // LogMsg is the one unbounded text column (NVARCHAR(MAX) or NCLOB). The other
                    // text columns are capped at 255 characters by STRING_TYPE_NAME.
                    cmd.CommandText = "CREATE TABLE LogMessage (\r\n" +
                        "	Id " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") + " NOT NULL,\r\n" +
                        "	Version " + STRING_TYPE_NAME + " NULL,\r\n" +
                        "	LogLevel "+ INT_TYPE_NAME +" NULL,\r\n"+
                        "	DateAndTime "+ DATE_TIME_TYPE_NAME+" NULL,\r\n"+
                        "	Funct " + STRING_TYPE_NAME +" NULL,\r\n"+
                        "	LogMsg " + (sqlserver ? "NVARCHAR(MAX)" : "NCLOB") + " NULL,\r\n" +
                        "	Changed " + DATE_TIME_TYPE_NAME + " NULL,\r\n" +
                        "	Email " + STRING_TYPE_NAME + " NULL,\r\n" +
                        "	User_Id " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") +" NULL,\r\n" +
                        "    " + PK_STRING;

                	cmd.ExecuteNonQuery();
                	// User_Id is nullable, so a log row may have no user, but any value it holds
                	// must exist in Usr.User_Id.
                	cmd.CommandText = "ALTER TABLE LogMessage ADD CONSTRAINT FK_LM_USR FOREIGN KEY(User_Id)\r\n"+
                        "REFERENCES Usr (User_Id)";
                	cmd.ExecuteNonQuery();

                    // Four single-column indexes are created on Email, Changed, DateAndTime and
                    // LogLevel. Each name must be unused, or the step aborts.
                    cmd.CommandText = "CREATE INDEX lmemail_idx ON LogMessage (Email)";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX lmchanged_idx ON LogMessage (Changed)";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX lmdut_idx ON LogMessage (DateAndTime)";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX lmlglvl_idx ON LogMessage (LogLevel)";
                    cmd.ExecuteNonQuery();

                	cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=67";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion68()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";
            string STRING_TYPE_NAME = sqlserver ? " nvarchar (255) " : " NVARCHAR2(255) ";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // RubricId is a 255-character string column added with no nullability clause.
                    // The index below is created on it within the same transaction.
                    cmd.CommandText = "ALTER TABLE BC_FOLDER ADD RubricId " + STRING_TYPE_NAME;
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX rubr_id ON BC_FOLDER (RubricId)";
                    cmd.ExecuteNonQuery();
                    
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=68";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion69()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // Processed is a nullable flag stored as bit or CHAR(1), next to the Received
                    // flag that step 65 added to the same table.
                    cmd.CommandText = "ALTER TABLE SOCKETMESSAGE ADD Processed " + (sqlserver ? "bit" : "CHAR(1)") + " NULL";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=69";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion70()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // FName is added to the LogMessage table that step 67 creates, so this step
                    // fails on a database that has not run 67.
                    cmd.CommandText = "ALTER TABLE LOGMESSAGE ADD FName " + (sqlserver ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=70";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion71()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // RD is a nullable flag on PARCEL stored as bit or CHAR(1). Existing rows get
                    // NULL.
                    cmd.CommandText = "ALTER TABLE PARCEL ADD RD " + (sqlserver ? "bit" : "CHAR(1)") + " NULL";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=71";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion72()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // DeloOwner is added empty here, and step 73 fills it from the delo database.
                    cmd.CommandText = "ALTER TABLE MOBILECHIEFSETTINGS ADD DeloOwner " + (sqlserver ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=72";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion73()
        {
            // owner starts as an empty string, so if DELO_OWNER returns no row, the settings rows
            // are set to "" rather than left NULL.
            string owner = "";

            // Without a delo connection the step returns at once. Neither the settings nor the
            // version row is touched, so the version stays below 73.
            if (_deloDbConnection == null)
            {
                return;
            }

            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            // The owner name is read in a transaction on the second connection. Only its SELECT
            // runs there, and all writes happen later on _connection.
            using (OleDbTransaction tran = _deloDbConnection.BeginTransaction())
            {
                using (OleDbCommand cmd = _deloDbConnection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    cmd.CommandText = "SELECT NAME FROM DELO_OWNER";
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        // The loop takes the first row and stops. The SELECT has no ORDER BY, so
                        // if DELO_OWNER holds several rows, which name is taken is not fixed.
                        while (rdr != null && rdr.Read())
                        {
                            owner = rdr.GetString(0);
                            break;
                        }
                    }
                }
            }

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // OleDb binds "?" placeholders by position, so the "@owner" name only labels
                    // the parameter. With no WHERE clause, every MOBILECHIEFSETTINGS row gets the
                    // same owner.
                    cmd.CommandText = "UPDATE MOBILECHIEFSETTINGS SET DeloOwner=?";
                    cmd.Parameters.AddWithValue("@owner", owner ?? string.Empty);
                    cmd.ExecuteNonQuery();
                    // The parameter list is cleared so the version UPDATE, which has no
                    // placeholder, runs with nothing bound.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=73";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion74()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using(OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using(OleDbCommand cmd = _connection.CreateCommand())
                {
                	cmd.Transaction = tran;
                	// This widens BC_Contact_Address.Text to an unbounded type. SQL Server needs
                	// ALTER COLUMN and the other dialect needs MODIFY, so the whole clause is
                	// chosen per dialect.
                	cmd.CommandText = "ALTER TABLE BC_Contact_Address " + (sqlserver ? "ALTER COLUMN Text NVARCHAR(MAX)" : "MODIFY (TEXT NCLOB)");
                	cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=74";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion75()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using(OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using(OleDbCommand cmd = _connection.CreateCommand())
                {
                	cmd.Transaction = tran;
                	// ForwardType is added as a nullable integer, so every existing row first
                	// holds NULL.
                	cmd.CommandText = "ALTER TABLE Parcel ADD ForwardType " + (sqlserver ? " INT " : " NUMBER(10) ") + " NULL";
                	cmd.ExecuteNonQuery();
                	// Only rows with EventType 0 are backfilled with ForwardType 0. Every other
                	// row keeps NULL. For example, a parcel with EventType 2 ends this step with
                	// ForwardType NULL.
                	cmd.CommandText = "UPDATE Parcel SET ForwardType=0 WHERE EventType=0";
                	cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=75";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion76()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // Organization is added to UserDictionary empty, and step 77 fills it for
                    // department-list entries.
                    cmd.CommandText = "ALTER TABLE UserDictionary ADD Organization " + (sqlserver ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=76";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion77()
        {
            // Without a delo connection the step returns without filling Organization or moving
            // the version past 76.
            if (_deloDbConnection == null)
            {
                return;
            }

            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            // Two serializable transactions are opened, one per connection. The reads and the
            // single commit at the end all fall inside the outer one on _connection.
            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbTransaction trandelo = _deloDbConnection.BeginTransaction(IsolationLevel.Serializable))
                {
                    using (OleDbCommand cmd = _connection.CreateCommand())
                    {
                        cmd.Transaction = tran;
                        // Only dictionary rows of type DEPARTMENT_LIST are visited. Column 0 is
                        // the row Id to update, and column 1 is the ElementId used as the
                        // department node in the delo database.
                        cmd.CommandText = "SELECT Id, ElementId FROM USERDICTIONARY WHERE DictionaryType='DEPARTMENT_LIST'";
                        // Updates are gathered as (organization name, row Id) pairs and applied
                        // only after the reader below is closed, so no UPDATE runs on _connection
                        // while its reader is still open.
                        List<KeyValuePair<string, object>> updates = new List<KeyValuePair<string, object>>();
                        using (OleDbDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr != null && rdr.Read())
                            {
                                using (OleDbCommand cmddelo = _deloDbConnection.CreateCommand())
                                {
                                    cmddelo.Transaction = trandelo;
                                    // The delo query looks up the department by ISN_NODE. It LEFT
                                    // JOINs its organization so the department row survives when
                                    // there is none, and joins DELO_OWNER on 1=1 so every row also
                                    // carries the owner name. Because that join is INNER, an empty
                                    // DELO_OWNER returns no rows and the entry is skipped.
                                    cmddelo.CommandText = "SELECT\r\n" +
                                    "      o.CLASSIF_NAME" + "\r\n" +
                                    "      ,n.NAME" + "\r\n" +
                                    "  FROM DEPARTMENT d" + "\r\n" +
                                    "  LEFT JOIN ORGANIZ_CL o ON d.ISN_ORGANIZ=o.ISN_NODE" + "\r\n" +
                                    "  INNER JOIN DELO_OWNER n ON 1=1" + "\r\n" +
                                    "  WHERE d.ISN_NODE=?";
                                    // The ElementId value is passed through unchanged as the
                                    // single positional parameter.
                                    cmddelo.Parameters.AddWithValue("@node", rdr.GetValue(1));
                                    using (OleDbDataReader rdrCmddelo = cmddelo.ExecuteReader())
                                    {
                                        // Only the first returned row is used for each dictionary
                                        // entry.
                                        if (rdrCmddelo != null && rdrCmddelo.Read())
                                        {
                                            // The name is chosen in order: the trimmed
                                            // organization name if one is present, otherwise the
                                            // DELO_OWNER name. For example, "  Acme  " becomes
                                            // "Acme", while a NULL or all-blank organization name
                                            // falls back to the owner name.
                                            string str = rdrCmddelo.IsDBNull(0) ? null : rdrCmddelo.GetString(0);
                                            if (!string.IsNullOrEmpty(str))
                                            {
                                                str = str.Trim();
                                            }
                                            if (string.IsNullOrEmpty(str))
                                            {
                                                str = rdrCmddelo.GetString(1);
                                            }

                                            // Unlike step 80, an empty result is still stored, as
                                            // "", so a matched entry always gets its Organization
                                            // written.
                                            updates.Add(new KeyValuePair<string, object>(str ?? string.Empty, rdr.GetValue(0)));
                                        }
                                    }
                                }
                            }
                        }
                        // Each collected pair becomes its own parameterized UPDATE inside the same
                        // transaction. Parameters are added in placeholder order, organization
                        // first and Id second.
                        foreach (KeyValuePair<string, object> upd in updates)
                        {
                            using (OleDbCommand cmdupd = _connection.CreateCommand())
                            {
                                cmdupd.Transaction = tran;
                                cmdupd.CommandText = "UPDATE USERDICTIONARY SET Organization=? WHERE Id=?";
                                cmdupd.Parameters.AddWithValue("@organization", upd.Key);
                                cmdupd.Parameters.AddWithValue("@id", upd.Value);
                                cmdupd.ExecuteNonQuery();
                            }
                        }
                        // The first command is reused for the version mark after its reader has
                        // closed, still inside tran.
                        cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=77";
                        cmd.ExecuteNonQuery();
                    }
                }
                // Only the _connection transaction is committed. The delo side was used only for
                // reads.
                tran.Commit();
            }
        }
        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion78()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";
            string STRING_TYPE_NAME = sqlserver ? " nvarchar (255) " : " NVARCHAR2(255) ";
            string DATE_TIME_TYPE_NAME = sqlserver ? " datetime " : " TIMESTAMP ";
            string PK_STRING = sqlserver ? " PRIMARY KEY CLUSTERED (ID ASC)) " : " CONSTRAINT ID_pk PRIMARY KEY (ID)) ";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // DeviceState stores every device reading, including battery level and free
                    // memory, as a 255-character string, and has a GUID key and a Changed
                    // timestamp.
                    cmd.CommandText = "CREATE TABLE DeviceState (\r\n" +
                        "	Id " + (sqlserver ? "UNIQUEIDENTIFIER" : "RAW(16) default SYS_GUID()") + " NOT NULL,\r\n" +
                        "	BatteryLevel " + STRING_TYPE_NAME+" NULL,\r\n" +
                        "	BatteryState " + STRING_TYPE_NAME+" NULL,\r\n" +
                        "	Network " + STRING_TYPE_NAME+" NULL,\r\n" +
                        "	FreeRam " + STRING_TYPE_NAME+" NULL,\r\n" +
                        "	FreeSpase " + STRING_TYPE_NAME+" NULL,\r\n" +
                        "	Email " + STRING_TYPE_NAME+" NULL,\r\n" +
                        "	Changed " + DATE_TIME_TYPE_NAME +" NULL,\r\n" +
                        "    " + PK_STRING;
                    cmd.ExecuteNonQuery();
                    // The Email and Changed columns get their own indexes. Either name being taken
                    // aborts the step.
                    cmd.CommandText = "CREATE INDEX dvmail_idx ON DeviceState (Email)";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE INDEX dvchanged_idx ON DeviceState (Changed)";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=78";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }
        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion79()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // Organization is added to BC_DEPARTMENT empty, and step 80 fills it from the
                    // delo database.
                    cmd.CommandText = "ALTER TABLE BC_DEPARTMENT ADD Organization " + (sqlserver ? "NVARCHAR(255)" : "NVARCHAR2(255)") + " NULL";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=79";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }
        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion80()
        {
            // With no delo connection, BC_DEPARTMENT.Organization stays empty and the version is
            // not raised to 80.
            if (_deloDbConnection == null)
            {
                return;
            }

            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";
            // lst maps each department Id, as text, to its organization name. It is filled by the
            // read phase and consumed by the write phase.
            Dictionary<string, string> lst = new Dictionary<string, string>();

            // The read phase runs under weaker isolation, ReadCommitted on the delo side and
            // RepeatableRead on _connection. It is kept apart from the serializable write
            // transaction opened after it.
            using (OleDbTransaction tran = _deloDbConnection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                using (OleDbTransaction tran1 = _connection.BeginTransaction(IsolationLevel.RepeatableRead))
                {
                    using (OleDbCommand cmd1 = _connection.CreateCommand())
                    {
                        cmd1.Transaction = tran1;
                        cmd1.CommandText = "SELECT Id From BC_DEPARTMENT";
                        using (OleDbDataReader rdr = cmd1.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // The Id is turned into a string and used both as the delo
                                // ISN_NODE parameter and later as the Id parameter of the UPDATE.
                                var key = rdr.GetValue(0).ToString();
                                using (OleDbCommand cmd = _deloDbConnection.CreateCommand())
                                {
                                    cmd.Transaction = tran;
                                    cmd.CommandText = "SELECT\r\n" +
                                    "      o.CLASSIF_NAME" + "\r\n" +
                                    "      ,n.NAME" + "\r\n" +
                                    "  FROM DEPARTMENT d " + "\r\n" +
                                    "  LEFT JOIN ORGANIZ_CL o ON d.ISN_ORGANIZ=o.ISN_NODE" + "\r\n" +
                                    "  INNER JOIN DELO_OWNER n ON 1=1" + "\r\n" +
                                    "  WHERE d.ISN_NODE=?";
                                    cmd.Parameters.AddWithValue("@node", key);
                                    using (OleDbDataReader rdr1 = cmd.ExecuteReader())
                                    {
                                        // Only the first delo row per department counts. A
                                        // department the delo query does not find adds nothing to
                                        // lst.
                                        if (rdr1.Read())
                                        {
                                            // Using "as string" turns a DBNull organization name
                                            // into null instead of throwing, which sends it to the
                                            // owner-name fallback.
                                            var str = rdr1.GetValue(0) as string;
                                            if (str != null)
                                            {
                                                str = str.Trim();
                                            }
                                            if (string.IsNullOrEmpty(str))
                                            {
                                                str = (string)rdr1.GetValue(1);
                                            }
                                            // Only non-empty names are stored, so a department
                                            // whose organization and owner names are both empty
                                            // keeps a NULL Organization.
                                            if (!string.IsNullOrEmpty(str))
                                            {
                                                // Dictionary.Add throws on a repeated key, so if the
                                                // same Id came back twice the whole step would stop
                                                // before any write.
                                                lst.Add(key, str);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // All Organization updates and the version mark commit together in one serializable
            // transaction.
            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    foreach (var keyvalue in lst)
                    {
                        // The same command is reused for every row, so its parameters are cleared
                        // first. Otherwise they would pile up and the positional "?" binding would
                        // pick up the previous row's values.
                        cmd.Parameters.Clear();
                        cmd.CommandText = "UPDATE BC_DEPARTMENT SET Organization=? WHERE Id=?";
                        cmd.Parameters.AddWithValue("@organization", keyvalue.Value);
                        cmd.Parameters.AddWithValue("@id", keyvalue.Key);
                        cmd.ExecuteNonQuery();
                    }
                    // The parameters are cleared once more so the version UPDATE runs with nothing
                    // bound.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=80";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }
        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion81()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // Loaded is a nullable flag on PARCEL, like RD from step 71. Existing rows
                    // start as NULL.
                    cmd.CommandText = "ALTER TABLE PARCEL ADD Loaded " + (sqlserver ? "bit" : "CHAR(1)") + " NULL";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=81";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }
        /// <summary>
        /// для бц
        /// </summary>
        private void UpdateToVersion82()
        {
            bool sqlserver = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");
            string VERSION_TABLENAMEPREFIX = sqlserver ? "Version " : "BCASE_VERSION";

            using (OleDbTransaction tran = _connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (OleDbCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = tran;
                    // The index is built on the Collision column spelled Adressee, and it fails if
                    // addr_idx already exists.
                    cmd.CommandText = "CREATE INDEX addr_idx ON Collision (Adressee)";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "UPDATE " + VERSION_TABLENAMEPREFIX + " SET ID=82";
                    cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }

    }
}
