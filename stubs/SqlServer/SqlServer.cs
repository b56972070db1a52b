// Stands in for SQL Server (which can't be had here) behind the setup wizard's two connection checks,
// 003 Wizard/EntityDatabaseConnectionPage.cs and Wizard/StorageDirPage.cs (CanNext): a small TDS 7.4
// server (MS-TDS) on 127.0.0.1 for System.Data.SqlClient. It answers PRELOGIN (no encryption), LOGIN7
// (user and password are checked by logging in to PostgreSQL with them), SQL batches and the
// sp_executesql RPC, and serves only those checks' two statements, handing their work on to PostgreSQL
// through Npgsql: the sys.databases/CREATE DATABASE batch makes the PostgreSQL database @name (owned by
// the login) when it is missing; SELECT * FROM sys.Tables gives the table names of the PostgreSQL
// database that the login's catalog names (master: postgres). Anything else gets an error.
// Start: mono SqlServer.exe [port] (default: Port in SqlServer.exe.config); SIGTERM stops it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace SqlServer
{
    public static class Program
    {
        private const string CreateDatabase = "IF NOT EXISTS (SELECT * FROM sys.databases WHERE name = @name) BEGIN DECLARE @sql nvarchar(max) SET @sql = N'CREATE DATABASE ' + QUOTENAME(@name) EXEC (@sql) END";
        private const string SelectTables = "SELECT * FROM sys.Tables";
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS

        private static string Setting(string name, string def)
        {
            return ConfigurationManager.AppSettings[name] ?? def;
        }

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args.Length > 0 ? args[0] : Setting("Port", "1433")));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on {0}, PostgreSQL at {1}:{2}", listener.LocalEndpoint, Setting("PgHost", "127.0.0.1"), Setting("PgPort", "5432"));
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>One client connection: a PostgreSQL session per login, a reply per request.</summary>
        private static void Serve(TcpClient client)
        {
            NpgsqlConnection pg = null;
            try
            {
                var stream = client.GetStream();
                byte type;
                for (byte[] msg; (msg = Read(stream, out type)) != null;)
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    if (type == 0x12)
                        PreLogin(reply);
                    else if (type == 0x10)
                        pg = Login(msg, reply);
                    else if (type == 0x06) // attention
                        Done(reply, 0xFD, 0x20, 0, 0);
                    else if (pg == null)
                        break;
                    else
                    {
                        byte done = (byte)(type == 0x03 ? 0xFE : 0xFD);
                        try
                        {
                            int at = BitConverter.ToInt32(msg, 0); // past ALL_HEADERS
                            // The batch must be exactly this statement, ignoring whitespace and
                            // letter case, so even a trailing semicolon gets the error; SQL Server
                            // would run any SQL.
                            if (type == 0x01 && Normal(Encoding.Unicode.GetString(msg, at, msg.Length - at)) == SelectTables.ToUpperInvariant())
                                Tables(pg, reply);
                            else if (type == 0x03 && IsCreateDatabase(msg, at, out var name))
                                MakeDatabase(pg, name, reply);
                            else
                                throw new NotSupportedException("The SQL Server stand-in serves only the setup wizard's two checks, not this request.");
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("error: {0}", e.Message);
                            Error(reply, 50000, 16, e.Message);
                            Done(reply, done, 0x02, 0, 0);
                        }
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    if (type == 0x10 && pg == null)
                        break;
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                pg?.Dispose();
                client.Close();
            }
        }

        /// <summary>A message: the bodies of its packets up to the one marked end-of-message; null at the end of the stream.</summary>
        private static byte[] Read(Stream stream, out byte type)
        {
            var msg = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(stream, header))
                    return null;
                // Only the end-of-message status bit is used, so a pooled client's
                // reset-connection flag resets nothing here; SQL Server would reset the session.
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body))
                    return null;
                msg.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return msg.ToArray();
        }

        private static bool Fill(Stream stream, byte[] buffer)
        {
            for (int n = 0, r; n < buffer.Length; n += r)
                if ((r = stream.Read(buffer, n, buffer.Length - n)) == 0)
                    return false;
            return true;
        }

        /// <summary>A tabular result in packets of at most 4096 bytes (the size every client reads).</summary>
        private static void Send(Stream stream, byte[] data)
        {
            // Splits at 4096 bytes with SPID 0 whatever packet size LOGIN7 asked for, and never
            // sends a packet-size ENVCHANGE; SQL Server uses and announces the agreed size and
            // fills in its SPID.
            for (int at = 0, id = 1; ; id++)
            {
                int n = Math.Min(4088, data.Length - at);
                var packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(at + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = (byte)id;
                Buffer.BlockCopy(data, at, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                if ((at += n) == data.Length)
                    return;
            }
        }

        /// <summary>PRELOGIN answer: VERSION (15.0.2000) and ENCRYPTION = ENCRYPT_NOT_SUP.</summary>
        private static void PreLogin(BinaryWriter w)
        {
            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
        }

        /// <summary>LOGIN7: logs in to PostgreSQL as the login, on the login's catalog; null when refused.</summary>
        private static NpgsqlConnection Login(byte[] msg, BinaryWriter w)
        {
            Func<int, byte[]> field = at => new ArraySegment<byte>(msg, BitConverter.ToUInt16(msg, at), BitConverter.ToUInt16(msg, at + 2) * 2).ToArray();
            string user = Encoding.Unicode.GetString(field(40)), database = Encoding.Unicode.GetString(field(68));
            var password = field(44);
            for (int i = 0; i < password.Length; i++)
                password[i] = (byte)((password[i] ^ 0xA5) << 4 | (password[i] ^ 0xA5) >> 4);
            var pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = Setting("PgHost", "127.0.0.1"), Port = int.Parse(Setting("PgPort", "5432")), Username = user, Password = Encoding.Unicode.GetString(password),
                Database = database == "" || database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : database, Pooling = false
            }.ConnectionString);
            try
            {
                pg.Open();
            }
            catch (Exception e) when (e is NpgsqlException || e is ArgumentException)
            {
                Console.WriteLine("login {0} refused: {1}", user, e.Message);
                pg.Dispose();
                if ((e as PostgresException)?.SqlState == "3D000")
                    Error(w, 4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
                Error(w, 18456, 14, string.Format("Login failed for user '{0}'.", user));
                Done(w, 0xFD, 0x02, 0, 0);
                return null;
            }
            Console.WriteLine("login {0} on {1}", user, pg.Database);
            Token(w, 0xE3, b => { b.Write((byte)1); BVarChar(b, database); BVarChar(b, "master"); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)Collation.Length); b.Write(Collation); b.Write((byte)0); });
            // Always claims TDS 7.4 whatever the client offered, where SQL Server answers with the
            // TDS version both sides agreed on.
            Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(b, "SQL Server stand-in"); b.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
            Done(w, 0xFD, 0, 0, 0);
            return pg;
        }

        /// <summary>An RPC request: is it sp_executesql of the entity database check, and with which @name.</summary>
        private static bool IsCreateDatabase(byte[] msg, int at, out string name)
        {
            var r = new BinaryReader(new MemoryStream(msg, at, msg.Length - at), Encoding.Unicode);
            int length = r.ReadUInt16();
            bool executeSql = length == 0xFFFF ? r.ReadUInt16() == 10 : new string(r.ReadChars(length)).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            r.ReadUInt16(); // option flags
            var values = new List<KeyValuePair<string, string>>();
            while (executeSql && r.BaseStream.Position < r.BaseStream.Length)
            {
                var parameter = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte(); // status
                var type = r.ReadByte();
                if (type != 0xE7 && type != 0xEF) // NVARCHAR, NCHAR
                    throw new NotSupportedException("The SQL Server stand-in takes only nvarchar parameters.");
                var max = r.ReadUInt16();
                r.ReadBytes(5); // collation
                var value = new MemoryStream();
                if (max != 0xFFFF)
                {
                    // A NULL value therefore reads as an empty string, where SQL Server would pass
                    // NULL.
                    var bytes = r.ReadBytes(r.ReadUInt16() % 0xFFFF); // 0xFFFF: null
                    value.Write(bytes, 0, bytes.Length);
                }
                else if (r.ReadUInt64() != ulong.MaxValue) // PLP chunks
                    for (int n; (n = r.ReadInt32()) > 0;)
                        value.Write(r.ReadBytes(n), 0, n);
                values.Add(new KeyValuePair<string, string>(parameter, Encoding.Unicode.GetString(value.ToArray())));
            }
            var given = values.Find(v => v.Key == "@name");
            name = given.Value;
            return values.Count == 3 && given.Key != null && Normal(values[0].Value) == Normal(CreateDatabase);
        }

        /// <summary>IF NOT EXISTS (sys.databases ...) CREATE DATABASE: the PostgreSQL database, made by the login.</summary>
        private static void MakeDatabase(NpgsqlConnection pg, string name, BinaryWriter w)
        {
            // pg_database names compare case-sensitively, so names that differ only in case count
            // as different databases, unlike SQL Server under a case-insensitive collation such as
            // Latin1_General_CI_AS.
            using (var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", pg))
            {
                exists.Parameters.AddWithValue("name", name);
                if (exists.ExecuteScalar() == null)
                    using (var create = new NpgsqlCommand("CREATE DATABASE \"" + name.Replace("\"", "\"\"") + "\"", pg))
                    {
                        create.ExecuteNonQuery();
                        Console.WriteLine("database {0} made", name);
                    }
            }
            w.Write((byte)0x79); // RETURNSTATUS 0
            w.Write(0);
            Done(w, 0xFE, 0, 0, 0);
        }

        /// <summary>SELECT * FROM sys.Tables: one row (name) per table of the login's database.</summary>
        private static void Tables(NpgsqlConnection pg, BinaryWriter w)
        {
            // Lists tables from every non-system PostgreSQL schema and sends only a name column,
            // while SQL Server's sys.tables has many more columns.
            var names = new List<string>();
            using (var cmd = new NpgsqlCommand("SELECT tablename FROM pg_tables WHERE schemaname NOT IN ('pg_catalog', 'information_schema') ORDER BY 1", pg))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    names.Add(reader.GetString(0));
            w.Write((byte)0x81); // COLMETADATA: name nvarchar(128) not null
            w.Write((ushort)1);
            w.Write(0);
            w.Write((ushort)0);
            w.Write((byte)0xE7);
            w.Write((ushort)256);
            w.Write(Collation);
            BVarChar(w, "name");
            foreach (var name in names)
            {
                w.Write((byte)0xD1);
                w.Write((ushort)(name.Length * 2));
                w.Write(Encoding.Unicode.GetBytes(name));
            }
            Done(w, 0xFD, 0x10, 0xC1, names.Count);
        }

        private static string Normal(string sql)
        {
            return Regex.Replace(sql, @"\s+", " ").Trim().ToUpperInvariant();
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private static void Error(BinaryWriter w, int number, byte severity, string text)
        {
            Token(w, 0xAA, b =>
            {
                b.Write(number);
                b.Write((byte)1);
                b.Write(severity);
                b.Write((ushort)text.Length);
                b.Write(Encoding.Unicode.GetBytes(text));
                BVarChar(b, "SQL Server stand-in");
                BVarChar(b, "");
                b.Write(1);
            });
        }

        private static void Done(BinaryWriter w, byte token, ushort status, ushort command, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }
    }
}
