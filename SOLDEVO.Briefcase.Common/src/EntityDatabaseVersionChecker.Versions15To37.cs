/*
 * Moves an OleDb-connected database forward one schema version at a time, from 15 through 37, with
 * one parameterless method per version. Each method opens a serializable transaction on the shared
 * _connection and reuses a single command for a fixed sequence of DDL and data statements. The new
 * number is written to the version table as the last statement, so it moves forward only together
 * with that step's changes, and only when Commit is reached. Later steps depend on earlier ones:
 * 22 and 23 alter the table that 20 creates, 34 adds a key to the table from 30, and 37 renames a
 * column and an index from 29 and 27. Version 26 also walks a folder tree on disk to fill in a new
 * column.
 */
using System;

using System.Text;
using NHibernate.Cfg;
using System.Data.OleDb;
using NHibernate.Tool.hbm2ddl;

using System.IO;

namespace SOLDEVO.Briefcase.Common
{
    public partial class EntityDatabaseVersionChecker
    {
        /// <summary>
        /// Replaces the four link tables User_Roles, User_Groups, News_User_Groups and News_Users
        /// by dropping and recreating each one, so any rows they held before this step are gone
        /// afterwards. Each table gets two foreign keys, one to each side of the link.
        /// </summary>
        void UpdateToVersion15()
        {
            // Serializable isolation plus a single transaction makes the whole step
            // all-or-nothing: if any ExecuteNonQuery throws, the using block disposes the
            // uncommitted transaction, the work is rolled back and the version number stays where
            // it was.
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    // OleDb refuses to run a command on a connection with a pending local
                    // transaction unless the command is enlisted in it, so this assignment must
                    // come before the first ExecuteNonQuery.
                    command.Transaction = tran;

                    // DROP TABLE has no existence check, so if User_Roles is missing this throws
                    // and the entire version 15 step rolls back.
                    command.CommandText = "DROP TABLE User_Roles";
                    command.ExecuteNonQuery();

                    // User_Roles gets a composite clustered primary key on (RoleId, UserId), so
                    // the same role can be linked to the same user only once.
                    command.CommandText = "CREATE TABLE [dbo].[User_Roles](\r\n\t[RoleId] [uniqueidentifier] NOT NULL,\r\n\t[UserId] [uniqueidentifier] NOT NULL,\r\nPRIMARY KEY CLUSTERED \r\n(\r\n\t[RoleId] ASC,\r\n\t[UserId] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]\r\n) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    // WITH CHECK would validate existing rows, but the table was just created
                    // empty, so the constraint can only fail if Usr.User_Id or UserRole.Id is not
                    // a valid key target.
                    command.CommandText = "ALTER TABLE [dbo].[User_Roles]  WITH CHECK ADD  CONSTRAINT [FK620F3C9336B0D923] FOREIGN KEY([UserId])\r\nREFERENCES [dbo].[Usr] ([User_Id])";
                    command.ExecuteNonQuery();

                    command.CommandText = "ALTER TABLE [dbo].[User_Roles]  WITH CHECK ADD  CONSTRAINT [FK620F3C9390C7B31E] FOREIGN KEY([RoleId])\r\nREFERENCES [dbo].[UserRole] ([Id])";
                    command.ExecuteNonQuery();

                    command.CommandText = "DROP TABLE User_Groups";
                    command.ExecuteNonQuery();

                    // Unlike User_Roles, User_Groups is created without a primary key, so the
                    // schema alone does not stop a duplicate (GroupId, UserId) pair.
                    command.CommandText = "CREATE TABLE [dbo].[User_Groups](\r\n\t[GroupId] [uniqueidentifier] NOT NULL,\r\n\t[UserId] [uniqueidentifier] NOT NULL\r\n) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    command.CommandText = "ALTER TABLE [dbo].[User_Groups]  WITH CHECK ADD  CONSTRAINT [FKEC3AF58751E43CF2] FOREIGN KEY([UserId])\r\nREFERENCES [dbo].[Usr] ([User_Id])";
                    command.ExecuteNonQuery();


                    command.CommandText = "ALTER TABLE [dbo].[User_Groups]  WITH CHECK ADD  CONSTRAINT [FKEC3AF587D8120749] FOREIGN KEY([GroupId])\r\nREFERENCES [dbo].[UserGroup] ([Id])";
                    command.ExecuteNonQuery();


                    command.CommandText = "DROP TABLE News_User_Groups";
                    command.ExecuteNonQuery();

                    // Same drop-and-recreate pattern as User_Groups: no primary key, then one
                    // foreign key to UserGroup and one to News.
                    command.CommandText = "CREATE TABLE [dbo].[News_User_Groups](\r\n\t[GroupId] [uniqueidentifier] NOT NULL,\r\n\t[NewsId] [uniqueidentifier] NOT NULL\r\n) ON [PRIMARY]";
                    command.ExecuteNonQuery();


                    command.CommandText = "ALTER TABLE [dbo].[News_User_Groups]  WITH CHECK ADD  CONSTRAINT [FKAA6BD7344A736564] FOREIGN KEY([GroupId])\r\nREFERENCES [dbo].[UserGroup] ([Id])";
                    command.ExecuteNonQuery();

                    command.CommandText = "ALTER TABLE [dbo].[News_User_Groups]  WITH CHECK ADD  CONSTRAINT [FKAA6BD734BB8220E5] FOREIGN KEY([NewsId])\r\nREFERENCES [dbo].[News] ([Id])";
                    command.ExecuteNonQuery();

                    command.CommandText = "DROP TABLE News_Users";
                    command.ExecuteNonQuery();

                    command.CommandText = "CREATE TABLE [dbo].[News_Users](\r\n\t[UserId] [uniqueidentifier] NOT NULL,\r\n\t[NewsId] [uniqueidentifier] NOT NULL\r\n) ON [PRIMARY]\r\n";
                    command.ExecuteNonQuery();

                    command.CommandText = "ALTER TABLE [dbo].[News_Users]  WITH CHECK ADD  CONSTRAINT [FK6B3B2048ECD72CF4] FOREIGN KEY([UserId])\r\nREFERENCES [dbo].[Usr] ([User_Id])";
                    command.ExecuteNonQuery();

                    command.CommandText = "ALTER TABLE [dbo].[News_Users]  WITH CHECK ADD  CONSTRAINT [FK6B3B2048ED1CDCC6] FOREIGN KEY([NewsId])\r\nREFERENCES [dbo].[News] ([Id])";
                    command.ExecuteNonQuery();

                    // Writing the version inside the same transaction ties it to the schema work
                    // above; a crash before Commit leaves both the tables and the version
                    // unchanged.
                    command.CommandText = "UPDATE Version SET ID=15";
                    command.ExecuteNonQuery();
                }

                // Reached only when every statement above succeeded; it is the single point where
                // version 15 becomes visible.
                tran.Commit();
            }
        }
        /// <summary>
        /// Adds a nullable NewsId link from Attachment to News.
        /// </summary>
        void UpdateToVersion16()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    // Both statements share one try, so if adding the column fails the foreign key
                    // is not attempted, and any error from either is swallowed.
                    try
                    {
                        command.CommandText = "ALTER TABLE [dbo].[Attachment]  ADD\r\n\t[NewsId] [uniqueidentifier] NULL";
                        command.ExecuteNonQuery();

                        command.CommandText = "ALTER TABLE [dbo].[Attachment]  WITH CHECK ADD  CONSTRAINT [Attachments_News] FOREIGN KEY([NewsId])\r\nREFERENCES [dbo].[News] ([Id])";
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        //ignore errors since the fields might have already been created
                    }
                    // Runs outside the try, so the version moves to 16 even when the column or the
                    // constraint was not created here.
                    command.CommandText = "UPDATE Version SET ID=16";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Renames two columns to MeetingId and adds an OtherInvitees table linked to Meeting.
        /// </summary>
        void UpdateToVersion17()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    // The renames sit outside any try, so if MeetingPoint.PointId or
                    // InvitedUsers.InvitedUserId no longer exists the step throws and rolls back
                    // as a whole.
                    command.CommandText = "EXEC sp_rename\r\n    @objname = 'MeetingPoint.PointId',\r\n    @newname = 'MeetingId',\r\n    @objtype = 'COLUMN'";
                    command.ExecuteNonQuery();
                    command.CommandText = "EXEC sp_rename\r\n    @objname = 'InvitedUsers.InvitedUserId',\r\n    @newname = 'MeetingId',\r\n    @objtype = 'COLUMN'";
                    command.ExecuteNonQuery();
                    // Table creation and its foreign key are in separate try blocks, so the
                    // foreign key is still attempted when the table already exists and only the
                    // CREATE failed.
                    try
                    {
                        command.CommandText = "CREATE TABLE [dbo].[OtherInvitees](\r\n\t[MeetingId] [uniqueidentifier] NOT NULL,\r\n\t[Name] [nvarchar](255) NULL\r\n) ON [PRIMARY]";
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        //ignore errors since the fields might have already been created
                    }
                    try
                    {
                        command.CommandText = "ALTER TABLE [dbo].[OtherInvitees]  WITH CHECK ADD  CONSTRAINT [FKD52DE3635F33D1] FOREIGN KEY([MeetingId])\r\nREFERENCES [dbo].[Meeting] ([Id])";
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        //ignore errors since the fields might have already been created
                    }

                    command.CommandText = "UPDATE Version SET ID=17";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// Adds two nullable BIT permission columns to UserRole; existing roles get NULL in both.
        /// </summary>
        void UpdateToVersion18()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[UserRole] WITH NOCHECK\r\n    ADD \r\n    [CanAddMeetings]       BIT NULL";
                    command.ExecuteNonQuery();
                    
                    command.CommandText = "ALTER TABLE [dbo].[UserRole] WITH NOCHECK\r\n    ADD \r\n    [CanApproveMeetings]       BIT NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=18";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Adds a nullable State column to News and gives every existing row a value.
        /// </summary>
        void UpdateToVersion19()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[News] WITH NOCHECK\r\n    ADD \r\n    [State]       INT NULL";
                    command.ExecuteNonQuery();

                    // Backfills pre-existing News rows with 0, so after this step no row has a
                    // NULL State unless one is written later.
                    command.CommandText = "UPDATE News SET State=0 WHERE State IS NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=19";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Creates UserGeoPosition keyed by a GUID Id, with secondary indexes for lookups by Email
        /// and by Changed.
        /// </summary>
        void UpdateToVersion20()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "CREATE TABLE [dbo].[UserGeoPosition](\r\n\t[Id] [uniqueidentifier] NOT NULL,\r\n\t[Email] [nvarchar](255) NULL,\r\n\t[Latitude] [float] NULL,\r\n\t[Longitude] [float] NULL,\r\n\t[Changed] [datetime] NULL,\r\nPRIMARY KEY CLUSTERED \r\n(\r\n\t[Id] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]\r\n) ON [PRIMARY]\r\n";
                    command.ExecuteNonQuery();

                    command.CommandText = "CREATE NONCLUSTERED INDEX [email_idx] ON [dbo].[UserGeoPosition] \r\n(\r\n\t[Email] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();
                    // The index name changed_idx is reused later on ProtocolRecord in version 27;
                    // SQL Server allows this because index names are scoped per table.
                    command.CommandText = "CREATE NONCLUSTERED INDEX [changed_idx] ON [dbo].[UserGeoPosition] \r\n(\r\n\t[Changed] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=20";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        void UpdateToVersion21()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    // MsgType is nullable, so existing SocketMessage rows keep NULL.
                    command.CommandText = "ALTER TABLE [dbo].[SocketMessage]\r\n    ADD \r\n    [MsgType]       [nvarchar](255)            NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=21";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Requires UserGeoPosition from version 20; without it the ALTER fails and the step rolls
        /// back.
        /// </summary>
        void UpdateToVersion22()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[UserGeoPosition]\r\n    ADD \r\n   [TStamp] [datetime] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=22";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// Adds a nullable RequestId to UserGeoPosition and indexes it; the index statement depends
        /// on the column added just before it in the same transaction.
        /// </summary>
        void UpdateToVersion23()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[UserGeoPosition]\r\n    ADD \r\n   [RequestId] [uniqueidentifier] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "CREATE NONCLUSTERED INDEX [request_idx] ON [dbo].[UserGeoPosition] \r\n(\r\n\t[RequestId] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=23";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// EntityNum is a nullable nvarchar(255), so existing Parcel rows keep NULL.
        /// </summary>
        void UpdateToVersion24()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[Parcel]\r\n    ADD \r\n   [EntityNum] [nvarchar](255) NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=24";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Creates ProtocolRecord and links its Commiter column to Usr.
        /// </summary>
        void UpdateToVersion25()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "CREATE TABLE [dbo].[ProtocolRecord](\r\n\t[Id] [uniqueidentifier] NOT NULL,\r\n\t[Type] [int] NULL,\r\n\t[Action] [nvarchar](255) NULL,\r\n\t[ExtendedInfo] [nvarchar](255) NULL,\r\n\t[Address] [nvarchar](255) NULL,\r\n\t[Changed] [datetime] NULL,\r\n\t[Commiter] [uniqueidentifier] NULL,\r\nPRIMARY KEY CLUSTERED \r\n(\r\n\t[Id] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]\r\n) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    // Commiter is nullable, so a record may have no user; any non-NULL value must
                    // match a Usr.User_Id.
                    command.CommandText = "ALTER TABLE [dbo].[ProtocolRecord]  WITH CHECK ADD  CONSTRAINT [FK59C8762DF6BC0D1E] FOREIGN KEY([Commiter])\r\nREFERENCES [dbo].[Usr] ([User_Id])";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=25";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// Adds and indexes Parcel.ParentId, then backfills it from request files stored on disk
        /// before the version is set to 26.
        /// </summary>
        void UpdateToVersion26()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[Parcel]\r\n    ADD \r\n   [ParentId] [uniqueidentifier] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "CREATE NONCLUSTERED INDEX [prnt_idx] ON [dbo].[Parcel] \r\n(\r\n\t[ParentId] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    // Only the first row of MobileChiefSettings is read; with no rows
                    // HttpStorageDir stays empty, and Path.Combine("", "OUT") yields the relative
                    // path "OUT".
                    command.CommandText = "SELECT TOP 1 HttpStorageDir FROM MobileChiefSettings";
                    string HttpStorageDir = "";
                    // The reader has to be closed before the command is reused for the UPDATE
                    // statements below, because OleDb will not run another command on the
                    // connection while a reader is open.
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            HttpStorageDir = reader.GetString(0);
                        }
                    }
                    // An OutDir that does not exist is treated as having no parcel folders, so
                    // the scan is skipped and the version step still completes.
                    string OutDir = Path.Combine(HttpStorageDir, "OUT");
                    // The expected layout is OUT, then one folder per addressee, then one folder
                    // per parcel key holding Email.qry.
                    foreach (string addressdirpath in Directory.Exists(OutDir) ? Directory.GetDirectories(OutDir) : new string[0])
                    {
                        // Folders without an Email.qry are passed over, so they leave ParentId at
                        // NULL.
                        foreach (string dirpath in Directory.GetDirectories(addressdirpath))
                        {
                            string qrypath = Path.Combine(dirpath, "Email.qry");
                            if (File.Exists(qrypath))
                            {
                                try
                                {
                                    // Any failure from reading or deserializing the file, or from
                                    // the UPDATE, is swallowed by the empty catch, so one bad
                                    // folder does not stop the scan or the version step.
                                    var req = Serializer.DeserializeFromFile<AdditionalTypes.Request>(qrypath);
                                    DirectoryInfo di = new DirectoryInfo(dirpath);
                                    DirectoryInfo adr = new DirectoryInfo(addressdirpath);
                                    // A parcel whose request key matches its own folder name,
                                    // ignoring case, is treated as having no parent. For example,
                                    // OUT/addr1/K2/Email.qry with request key K1 runs UPDATE with
                                    // ParentId K1, ParcelKey K2, Adressee addr1, while
                                    // OUT/addr1/K1/Email.qry with key k1 makes no change.
                                    if (!req.Key.Equals(di.Name, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // OleDb binds the ? placeholders by position, not by name,
                                        // so the AddWithValue calls must stay in this order:
                                        // ParentId, ParcelKey, Adressee.
                                        command.CommandText = "UPDATE Parcel SET ParentId=? WHERE ParcelKey=? AND Adressee=?";
                                        // The command is shared across loop iterations, so the
                                        // previous iteration's parameters are cleared before new
                                        // ones are added.
                                        command.Parameters.Clear();
                                        command.Parameters.AddWithValue("@ParentId", req.Key);
                                        command.Parameters.AddWithValue("@ParcelKey", di.Name);
                                        command.Parameters.AddWithValue("@Adressee", adr.Name);
                                        command.ExecuteNonQuery();
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }

                    // Clearing prevents leftover parameters from the last parcel update being sent
                    // with the parameterless version statement.
                    command.Parameters.Clear();
                    command.CommandText = "UPDATE Version SET ID=26";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }

        }


        /// <summary>
        /// Adds a 40-character MessageKey to ProtocolRecord and indexes it together with the
        /// existing Changed column.
        /// </summary>
        void UpdateToVersion27()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[ProtocolRecord]\r\n    ADD \r\n   [MessageKey] [nvarchar](40) NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "CREATE NONCLUSTERED INDEX [msgkey_idx] ON [dbo].[ProtocolRecord] \r\n(\r\n\t[MessageKey] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();
                    // This creates a second index called changed_idx, this time on ProtocolRecord;
                    // version 37 later renames it to pchanged_idx.
                    command.CommandText = "CREATE NONCLUSTERED INDEX [changed_idx] ON [dbo].[ProtocolRecord] \r\n(\r\n\t[Changed] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=27";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Indexes EventDate, EntityIsn and SubEntityIsn on Parcel. Those columns must already
        /// exist, otherwise the step throws and rolls back.
        /// </summary>
        void UpdateToVersion28()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;

                    command.CommandText = "CREATE NONCLUSTERED INDEX [evtdate_idx] ON [dbo].[Parcel] \r\n(\r\n\t[EventDate] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();
                    command.CommandText = "CREATE NONCLUSTERED INDEX [entity_idx] ON [dbo].[Parcel] \r\n(\r\n\t[EntityIsn] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();
                    command.CommandText = "CREATE NONCLUSTERED INDEX [subentity_idx] ON [dbo].[Parcel] \r\n(\r\n\t[SubEntityIsn] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=28";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Adds a nullable Date column to News; version 37 later renames it to NDate.
        /// </summary>
        void UpdateToVersion29()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[News]\r\n    ADD \r\n   [Date] [datetime] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=29";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Creates StatisticsRecord with indexes on EventDate, ParcelId and UserId. The UserId
        /// foreign key is not created here but in version 34.
        /// </summary>
        void UpdateToVersion30()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;

                    // All columns except Id are nullable, so a record can be stored with any
                    // subset of its fields filled.
                    command.CommandText = "CREATE TABLE [dbo].[StatisticsRecord](\r\n\t[Id] [uniqueidentifier] NOT NULL,\r\n\t[Changed] [datetime] NULL,\r\n\t[EventDate] [datetime] NULL,\r\n\t[ParcelId] [uniqueidentifier] NULL,\r\n\t[EntityIsn] [int] NULL,\r\n\t[SubEntityIsn] [int] NULL,\r\n\t[UserId] [uniqueidentifier] NULL,\r\n\t[State] [int] NULL,\r\nPRIMARY KEY CLUSTERED \r\n(\r\n\t[Id] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]\r\n) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    command.CommandText = "CREATE NONCLUSTERED INDEX [evnt_idx] ON [dbo].[StatisticsRecord] \r\n(\r\n\t[EventDate] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();
                    command.CommandText = "CREATE NONCLUSTERED INDEX [prcl_idx] ON [dbo].[StatisticsRecord] \r\n(\r\n\t[ParcelId] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();
                    command.CommandText = "CREATE NONCLUSTERED INDEX [usr_idx] ON [dbo].[StatisticsRecord] \r\n(\r\n\t[UserId] ASC\r\n)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=30";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// AccumulateStatistics is nullable, so existing settings rows read NULL until it is set.
        /// </summary>
        void UpdateToVersion31()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[MobileChiefSettings]\r\n    ADD \r\n   [AccumulateStatistics] [bit] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=31";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Adds the same nullable InquiryAnswer flag to both Parcel and StatisticsRecord in one
        /// transaction, so either both tables get it or neither does.
        /// </summary>
        void UpdateToVersion32()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[Parcel]\r\n    ADD \r\n   [InquiryAnswer] [bit] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "ALTER TABLE [dbo].[StatisticsRecord]\r\n    ADD \r\n   [InquiryAnswer] [bit] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=32";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// FinishedNotification is nullable, so existing StatisticsRecord rows keep NULL.
        /// </summary>
        void UpdateToVersion33()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[StatisticsRecord]\r\n    ADD \r\n   [FinishedNotification] [bit] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=33";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// Adds the UserId foreign key on StatisticsRecord that version 30 left out.
        /// </summary>
        void UpdateToVersion34()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;

                    // WITH CHECK validates rows already in StatisticsRecord, so any non-NULL
                    // UserId with no matching Usr.User_Id makes this throw and the step roll back.
                    command.CommandText = "ALTER TABLE [dbo].[StatisticsRecord]  WITH CHECK ADD  CONSTRAINT [FK_Stat_Usr] FOREIGN KEY([UserId])\r\nREFERENCES [dbo].[Usr] ([User_Id])";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=34";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Both new Parcel flags are nullable bits and are added in one transaction.
        /// </summary>
        void UpdateToVersion35()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[Parcel] \r\n    ADD \r\n   [ForController] [bit] NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE [dbo].[Parcel] \r\n    ADD \r\n   [ForResponsible] [bit] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=35";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// WithdrawNotification is nullable, so existing Parcel rows keep NULL.
        /// </summary>
        void UpdateToVersion36()
        {
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;
                    command.CommandText = "ALTER TABLE [dbo].[Parcel] \r\n    ADD \r\n   [WithdrawNotification] [bit] NULL";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Version SET ID=36";
                    command.ExecuteNonQuery();
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Renames a settings column, the date columns of News and Meeting, and the ProtocolRecord
        /// index created in version 27.
        /// </summary>
        void UpdateToVersion37()
        {
            // The provider is identified only by the connection string prefix; any other provider
            // string selects the BCASE_VERSION table name.
            bool isMsSql = _connection.ConnectionString.StartsWith("Provider=SQLOLEDB");

            string versionTableName = isMsSql ? "Version" : "BCASE_VERSION";
            using (OleDbTransaction tran = _connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                using (OleDbCommand command = _connection.CreateCommand())
                {
                    command.Transaction = tran;

                    command.CommandText = @"EXEC sp_RENAME 'MobileChiefSettings.SendNotificationsWithNoAttachments' , 'NoAttachments', 'COLUMN'";
                    command.ExecuteNonQuery();

                    // News.Date comes from version 29; if that column is missing, sp_RENAME fails
                    // and nothing in this step is kept.
                    command.CommandText = "EXEC sp_RENAME 'News.Date' , 'NDate', 'COLUMN'";
                    command.ExecuteNonQuery();
                    command.CommandText = "EXEC sp_RENAME 'Meeting.Date' , 'MDate', 'COLUMN'";
                    command.ExecuteNonQuery();
                    // After this rename, ProtocolRecord's index on Changed is pchanged_idx, and
                    // changed_idx remains only on UserGeoPosition.
                    command.CommandText = "EXEC sp_RENAME 'ProtocolRecord.changed_idx' , 'pchanged_idx', 'INDEX'";
                    command.ExecuteNonQuery();

                    // Only this statement uses the provider-dependent table name; every earlier
                    // step writes to Version directly.
                    command.CommandText = @"UPDATE " + versionTableName + " SET ID=37";
                    command.ExecuteNonQuery();
                }

                tran.Commit();
            }
        }
    }
}
