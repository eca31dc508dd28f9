// Stand-in for Microsoft SQL Server, not SQL Server itself: it listens on 127.0.0.1 at the port of its
// first argument and speaks as much TDS 7.4 as System.Data.SqlClient uses without encryption (PRELOGIN,
// LOGIN7, SQL batches, RPC sp_executesql, the reset flag of a pooled connection). SQLite runs the
// queries over the catalog that catalog.sql seeds; Rewrite changes only the T-SQL that SQLite cannot read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Program
    {
        /// <summary>
        /// SqlServer PORT [CATALOG.SQL]: serves each client connection on a thread of its own.
        /// </summary>
        static void Main(string[] args)
        {
            Catalog catalog = new Catalog(File.ReadAllText(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "catalog.sql")));
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
            while (true)
            {
                Stream stream = listener.AcceptTcpClient().GetStream();
                new Thread(() => new Session(stream, catalog).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// The server's one SQLite connection: the catalog, and the T-SQL functions that read it.
    /// </summary>
    class Catalog
    {
        public readonly SqliteConnection Connection = new SqliteConnection("Data Source=:memory:");

        /// <summary>
        /// The database of the session whose statement runs now (the connection is used under a lock).
        /// </summary>
        public string CurrentDatabase;

        public Catalog(string script)
        {
            Connection.Open();
            Connection.CreateFunction("SERVERPROPERTY", (string property) => Scalar("SELECT " + Quote(property) + " FROM server", null));
            Connection.CreateFunction("DATABASEPROPERTYEX", (string database, string property) => Scalar("SELECT " + Quote(property) + " FROM databases WHERE name = $name", database));
            Connection.CreateFunction("DB_ID", (string database) => DatabaseId(database));
            Connection.CreateFunction("DB_ID", () => DatabaseId(CurrentDatabase));
            // Only the argumentless form of DB_NAME is registered, so DB_NAME(id) fails on a wrong
            // number of arguments in this stub, while SQL Server's DB_NAME also takes a database
            // id.
            Connection.CreateFunction("DB_NAME", () => CurrentDatabase);
            using (SqliteCommand seed = new SqliteCommand(script, Connection))
            {
                seed.ExecuteNonQuery();
            }
        }

        public object DatabaseId(string name)
        {
            return Scalar("SELECT database_id FROM databases WHERE name = $name", name);
        }

        public object Scalar(string sql, string name)
        {
            using (SqliteCommand command = new SqliteCommand(sql, Connection))
            {
                command.Parameters.AddWithValue("$name", (object)name ?? DBNull.Value);
                return command.ExecuteScalar();
            }
        }

        private static string Quote(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// One client connection: reads its TDS messages and answers each.
    /// </summary>
    class Session
    {
        private const byte SqlBatch = 1, Rpc = 3, Login7 = 16, PreLogin = 18;
        private const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10;
        private const byte IntN = 0x26, FltN = 0x6D, NVarChar = 0xE7;
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
        private static readonly Regex Use = new Regex(@"^\s*use\s+(""(?:[^""]|"""")*""|\[[^\]]*\]|\w+)\s*;?", RegexOptions.IgnoreCase);
        private static readonly Regex Exec = new Regex(@"^\s*exec(?:ute)?\s+(\w+)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly Stream stream;
        private readonly Catalog catalog;
        private string loginDatabase;
        private string database;

        public Session(Stream stream, Catalog catalog)
        {
            this.stream = stream;
            this.catalog = catalog;
        }

        /// <summary>
        /// Answers the client's messages until it closes the connection.
        /// </summary>
        public void Run()
        {
            using (stream)
            {
                try
                {
                    Serve();
                }
                catch (IOException)
                {
                }
            }
        }

        private void Serve()
        {
            while (true)
            {
                byte type, status;
                byte[] message = Read(out type, out status);
                // The reset here restores only the login's database, while SQL Server also drops
                // the session's temporary tables and returns its SET options and other session
                // state to those of the login.
                if ((status & 0x18) != 0)
                {
                    database = loginDatabase;   // RESETCONNECTION: the pooled connection starts again
                }
                MemoryStream reply = new MemoryStream();
                BinaryWriter tokens = new BinaryWriter(reply, Encoding.Unicode);
                try
                {
                    switch (type)
                    {
                        case PreLogin:
                            // VERSION 10.0.1600, ENCRYPTION 2: encryption not supported, so no TLS follows.
                            tokens.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0x06, 0x40, 0, 0, 2 });
                            break;
                        case Login7:
                            Login(message, tokens);
                            break;
                        case SqlBatch:
                            int headers = BitConverter.ToInt32(message, 0);
                            Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>(), tokens);
                            break;
                        case Rpc:
                            ExecuteSql(message, tokens);
                            break;
                        default:
                            throw new NotSupportedException("TDS message type " + type + " is not supported by the stand-in");
                    }
                }
                catch (Exception ex)
                {
                    Error(tokens, ex.Message);
                }
                Send(reply.ToArray());
            }
        }

        /// <summary>
        /// A whole message, its packets joined; EndOfStreamException once the client has closed the connection.
        /// </summary>
        private byte[] Read(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            stream.ReadExactly(header);
            type = header[0];
            status = header[1];
            while (true)
            {
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
                if ((header[1] & 1) == 1)
                {
                    return message.ToArray();
                }
                stream.ReadExactly(header);
            }
        }

        /// <summary>
        /// Sends the reply as tabular result packets (type 4), the last one marked end of message.
        /// </summary>
        private void Send(byte[] reply)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, reply.Length - offset);
                bool last = offset + length == reply.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 4;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(reply, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            }
            while (offset < reply.Length);
        }

        /// <summary>
        /// Accepts any login; its initial catalog (at offset 68 of LOGIN7) is the session's database.
        /// </summary>
        private void Login(byte[] message, BinaryWriter tokens)
        {
            loginDatabase = database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            EnvChange(tokens, 1, w => { BVarChar(w, database); BVarChar(w, ""); });
            EnvChange(tokens, 7, w => { w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
            EnvChange(tokens, 4, w => { BVarChar(w, PacketSize.ToString()); BVarChar(w, PacketSize.ToString()); });
            Token(tokens, 0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0, 0, 4 });   // TDS 7.4
                BVarChar(w, "Microsoft SQL Server");
                w.Write(new byte[] { 10, 0, 0x06, 0x40 });
            });
            Done(tokens, 0, 0);
        }

        /// <summary>
        /// RPC sp_executesql: its statement, then its declarations, then the values of its parameters.
        /// </summary>
        private void ExecuteSql(byte[] message, BinaryWriter tokens)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadInt32();
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(reader.ReadChars(nameLength));
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The stand-in runs no RPC but sp_executesql");
            }
            reader.ReadUInt16();
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                byte type = reader.ReadByte();
                if (type != NVarChar)
                {
                    throw new NotSupportedException("The stand-in takes nvarchar parameters only, not type 0x" + type.ToString("X2"));
                }
                ushort maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                parameters.Add(new SqliteParameter(name, (object)(maxLength == 0xFFFF ? ReadPlp(reader) : ReadUsVarChar(reader)) ?? DBNull.Value));
            }
            // The declaration string, the second parameter, is skipped, so the values are not
            // checked against it in this stub, unlike SQL Server, which binds the values by those
            // declarations.
            Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), tokens);
        }

        private static string ReadUsVarChar(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

        private static string ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream value = new MemoryStream();
            for (int chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
            {
                value.Write(reader.ReadBytes(chunk));
            }
            return Encoding.Unicode.GetString(value.ToArray());
        }

        /// <summary>
        /// Runs a batch: leading use statements switch the session's database, SQLite runs the rest;
        /// each result set goes back as COLMETADATA, ROW and DONE tokens.
        /// </summary>
        private void Execute(string sql, List<SqliteParameter> parameters, BinaryWriter tokens)
        {
            // Every session takes this one lock, so statements run one at a time in this stub,
            // while SQL Server runs the batches of different connections at once.
            lock (catalog)
            {
                Match use;
                while ((use = Use.Match(sql)).Success)
                {
                    string name = use.Groups[1].Value;
                    name = name[0] == '"' ? name.Substring(1, name.Length - 2).Replace("\"\"", "\"") : name.Trim('[', ']');
                    if (catalog.DatabaseId(name) == null)
                    {
                        throw new InvalidOperationException("Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                    }
                    // A use statement sends no ENVCHANGE token in this stub, unlike SQL Server,
                    // which reports the new database with one, so a client that tracks its current
                    // database from those tokens keeps the login's.
                    database = name;
                    sql = sql.Substring(use.Length);
                }
                catalog.CurrentDatabase = database;
                long affected = 0;
                if (sql.Trim().Length > 0)
                {
                    using (SqliteCommand command = new SqliteCommand(Rewrite(sql), catalog.Connection))
                    {
                        command.Parameters.AddRange(parameters);
                        using (SqliteDataReader results = command.ExecuteReader())
                        {
                            do
                            {
                                if (results.FieldCount > 0)
                                {
                                    WriteResult(results, tokens);
                                }
                            }
                            while (results.NextResult());
                            affected = Math.Max(results.RecordsAffected, 0);
                        }
                    }
                }
                Done(tokens, DoneCount, affected);
            }
        }

        /// <summary>
        /// The T-SQL that SQLite cannot read: @@name reads a server value; [database.]schema.object names
        /// lose their database and schema, as the catalog is one; exec runs a procedure of the catalog.
        /// </summary>
        private string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"@@(\w+)", "SERVERPROPERTY('$1')");
            sql = Regex.Replace(sql, @"\b(\w+\.)?(dbo|sys)\.", "", RegexOptions.IgnoreCase);
            Match exec = Exec.Match(sql);
            if (exec.Success)
            {
                string body = catalog.Scalar("SELECT body FROM procedures WHERE name = $name", exec.Groups[1].Value) as string;
                if (body == null)
                {
                    throw new InvalidOperationException("Could not find stored procedure '" + exec.Groups[1].Value + "'.");
                }
                string[] arguments = exec.Groups[2].Value.Trim().TrimEnd(';').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                sql = Regex.Replace(body, @"\?(\d+)", m => int.Parse(m.Groups[1].Value) <= arguments.Length ? arguments[int.Parse(m.Groups[1].Value) - 1] : "NULL");
            }
            return sql;
        }

        /// <summary>
        /// A column whose values are all integers goes back as int (bigint where one does not fit), all
        /// numbers as float, anything else as nvarchar(max).
        /// </summary>
        private static void WriteResult(SqliteDataReader results, BinaryWriter tokens)
        {
            List<object[]> rows = new List<object[]>();
            while (results.Read())
            {
                object[] row = new object[results.FieldCount];
                results.GetValues(row);
                rows.Add(row);
            }
            byte[] types = new byte[results.FieldCount];
            byte[] lengths = new byte[results.FieldCount];
            tokens.Write((byte)0x81);
            tokens.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                List<object> values = rows.Select(r => r[i]).Where(v => v != DBNull.Value).ToList();
                types[i] = values.Count == 0 ? NVarChar : values.All(v => v is long) ? IntN : values.All(v => v is long || v is double) ? FltN : NVarChar;
                lengths[i] = (byte)(types[i] == IntN && values.All(v => (long)v == (int)(long)v) ? 4 : 8);
                tokens.Write(0u);
                tokens.Write((ushort)1);   // nullable
                tokens.Write(types[i]);
                if (types[i] == NVarChar)
                {
                    tokens.Write((ushort)0xFFFF);
                    tokens.Write(Collation);
                }
                else
                {
                    tokens.Write(lengths[i]);
                }
                BVarChar(tokens, results.GetName(i));
            }
            foreach (object[] row in rows)
            {
                tokens.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i] == NVarChar)
                    {
                        WritePlp(tokens, row[i] == DBNull.Value ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i])));
                    }
                    else if (row[i] == DBNull.Value)
                    {
                        tokens.Write((byte)0);
                    }
                    else
                    {
                        tokens.Write(lengths[i]);
                        if (types[i] == FltN)
                        {
                            tokens.Write(Convert.ToDouble(row[i]));
                        }
                        else if (lengths[i] == 4)
                        {
                            tokens.Write((int)(long)row[i]);
                        }
                        else
                        {
                            tokens.Write((long)row[i]);
                        }
                    }
                }
            }
            Done(tokens, DoneMore | DoneCount, rows.Count);
        }

        /// <summary>
        /// A partially length-prefixed value: its length, its one chunk, the terminator; or the null marker.
        /// </summary>
        private static void WritePlp(BinaryWriter tokens, byte[] value)
        {
            if (value == null)
            {
                tokens.Write(ulong.MaxValue);
                return;
            }
            tokens.Write((ulong)value.Length);
            if (value.Length > 0)
            {
                tokens.Write(value.Length);
                tokens.Write(value);
            }
            tokens.Write(0);
        }

        /// <summary>
        /// An ERROR token (severity 16), then the DONE that marks the error, so the client throws the message.
        /// </summary>
        private static void Error(BinaryWriter tokens, string message)
        {
            Token(tokens, 0xAA, w =>
            {
                // Every error carries number 50000 in this stub, whereas SQL Server gives each
                // error its own number, such as 911 for a database that does not exist or 2812 for
                // a stored procedure it cannot find.
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(w, "SQL Server stand-in");
                BVarChar(w, "");
                w.Write(1);
            });
            Done(tokens, DoneError, 0);
        }

        private static void Done(BinaryWriter tokens, ushort status, long count)
        {
            tokens.Write((byte)0xFD);
            tokens.Write(status);
            tokens.Write((ushort)0xC1);
            tokens.Write(count);
        }

        private static void EnvChange(BinaryWriter tokens, byte type, Action<BinaryWriter> values)
        {
            Token(tokens, 0xE3, w =>
            {
                w.Write(type);
                values(w);
            });
        }

        /// <summary>
        /// A token whose body follows its two-byte length.
        /// </summary>
        private static void Token(BinaryWriter tokens, byte token, Action<BinaryWriter> body)
        {
            MemoryStream content = new MemoryStream();
            body(new BinaryWriter(content, Encoding.Unicode));
            tokens.Write(token);
            tokens.Write((ushort)content.Length);
            tokens.Write(content.ToArray());
        }

        private static void BVarChar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
