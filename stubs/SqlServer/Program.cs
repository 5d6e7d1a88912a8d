// Stand-in for SQL Server, which these machines lack. It listens on the address and port of its
// command line and speaks enough TDS 7.4 for Mono's System.Data.SqlClient (PRELOGIN without
// encryption, LOGIN7, SQL batches, RPC sp_executesql with parameters, result sets, errors). The SQL
// goes to SQLite, one database file per database name in the data folder of its command line, with
// "dbo." prefixes and "(max)" lengths dropped. It provides dbo.ConvertVersion, and serves
// BACKUP DATABASE ... TO DISK (a plain backup file of its own) and RESTORE FILELISTONLY FROM DISK.
//
//   dotnet SqlServer.dll <address> <port> <data folder> [--init <database> <script.sql>]...
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        internal static string DataFolder;

        static void Main(string[] args)
        {
            DataFolder = Path.GetFullPath(args[2]);
            Directory.CreateDirectory(DataFolder);
            for (var i = 3; i + 2 < args.Length && args[i] == "--init"; i += 3)
            {
                using (var session = new Session(null))
                {
                    session.Open(args[i + 1]);
                    var result = new TdsWriter();
                    session.Execute(File.ReadAllText(args[i + 2]), new List<SqliteParameter>(), result, false);
                    if (result.ErrorMessage != null)
                    {
                        Console.Error.WriteLine("{0}: {1}", args[i + 2], result.ErrorMessage);
                        Environment.Exit(1);
                    }
                }
            }

            var listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on {0}:{1}, data in {2}", args[0], args[1], DataFolder);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// The bytes of one TDS response message; Send splits them into packets.
    /// </summary>
    class TdsWriter
    {
        private readonly MemoryStream _buffer = new MemoryStream();

        internal string ErrorMessage { get; private set; }

        public void Byte(int value) { _buffer.WriteByte((byte)value); }
        public void Bytes(byte[] value) { _buffer.Write(value, 0, value.Length); }
        public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
        public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }
        public void Long(long value) { Bytes(BitConverter.GetBytes(value)); }
        public void Unicode(string value) { Bytes(Encoding.Unicode.GetBytes(value)); }
        public void BVarChar(string value) { Byte(value.Length); Unicode(value); }
        public void USVarChar(string value) { UShort(value.Length); Unicode(value); }

        /// <summary>
        /// A token with a USHORT length ahead of its body.
        /// </summary>
        public void Token(int type, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            Byte(type);
            UShort((int)inner._buffer.Length);
            Bytes(inner._buffer.ToArray());
        }

        public void Done(int token, int status, long rowCount)
        {
            Byte(token);
            UShort(status);
            UShort(0);
            Long(rowCount);
        }

        public void Error(int number, string message)
        {
            ErrorMessage = message;
            Token(0xAA, t =>
            {
                t.Int(number);
                t.Byte(1);
                t.Byte(16);
                t.USVarChar(message);
                t.BVarChar("SqlServerStandIn");
                t.BVarChar(string.Empty);
                t.Int(1);
            });
        }

        public void Send(Stream stream)
        {
            var data = _buffer.ToArray();
            var offset = 0;
            var packetId = 1;
            do
            {
                var length = Math.Min(Session.PacketSize - 8, data.Length - offset);
                var last = offset + length == data.Length;
                var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
            stream.Flush();
        }
    }

    class Session : IDisposable
    {
        internal const int PacketSize = 4096;
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const int SpExecuteSql = 10;
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        private readonly TcpClient _client;
        private SqliteConnection _connection;
        private string _database;

        public Session(TcpClient client) { _client = client; }

        public void Run()
        {
            using (this)
            {
                var stream = _client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var response = new TdsWriter();
                        switch (type)
                        {
                            case 0x12: PreLogin(response); break;
                            case 0x10: Login(message, response); break;
                            case 0x01: Execute(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new List<SqliteParameter>(), response, false); break;
                            case 0x03: Rpc(message, response); break;
                            case 0x06: response.Done(0xFD, DoneAttention, 0); break;
                            // Only the message types above are served; any other type, such as
                            // bulk load or transaction manager requests, gets error 40000 here,
                            // where SQL Server would process it.
                            default: response.Error(40000, "TDS message type " + type + " is not served"); response.Done(0xFD, DoneError, 0); break;
                        }
                        response.Send(stream);
                    }
                }
                catch (IOException) { }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header, 8))
                    return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static void PreLogin(TdsWriter response)
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then their data.
            var lengths = new[] { 6, 1, 1, 4, 1 };
            var offset = lengths.Length * 5 + 1;
            for (var i = 0; i < lengths.Length; i++)
            {
                response.Byte(i);
                response.Byte(offset >> 8);
                response.Byte(offset);
                response.Byte(0);
                response.Byte(lengths[i]);
                offset += lengths[i];
            }
            response.Byte(0xFF);
            response.Bytes(new byte[] { 16, 0, 0x03, 0xE8, 0, 0 });
            // Encryption is answered as not supported (value 2), so every session stays
            // unencrypted, unlike SQL Server, which can offer or require TLS.
            response.Byte(2);
            response.Byte(0);
            response.Int(0);
            response.Byte(0);
        }

        private void Login(byte[] message, TdsWriter response)
        {
            // Only the database name is read from LOGIN7; user name and password are ignored and
            // every login succeeds, while SQL Server authenticates each login. An empty name opens
            // master rather than the login's default database.
            var database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            Open(database.Length == 0 ? "master" : database);
            response.Token(0xE3, t => { t.Byte(1); t.BVarChar(_database); t.BVarChar("master"); });
            response.Token(0xE3, t => { t.Byte(7); t.Byte(Collation.Length); t.Bytes(Collation); t.Byte(0); });
            response.Token(0xE3, t => { t.Byte(4); t.BVarChar(PacketSize.ToString()); t.BVarChar(PacketSize.ToString()); });
            response.Token(0xAD, t =>
            {
                t.Byte(1);
                t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BVarChar("Microsoft SQL Server");
                t.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
            });
            response.Done(0xFD, 0, 0);
        }

        internal void Open(string database)
        {
            _database = database;
            // Microsoft.Data.Sqlite creates a missing file by default, so a database name that
            // does not exist is created empty, where SQL Server would refuse the login.
            _connection = new SqliteConnection("Data Source=" + Path.Combine(Program.DataFolder, database + ".db"));
            _connection.Open();
            _connection.CreateFunction("ConvertVersion", (string version) => ConvertVersion(version));
        }

        /// <summary>
        /// dbo.ConvertVersion: each part of a version padded to ten digits, so that versions sort as
        /// text and the result still parses as a Version.
        /// </summary>
        private static string ConvertVersion(string version)
        {
            return version == null ? null : string.Join(".", version.Split('.').Select(part => part.Trim().PadLeft(10, '0')));
        }

        private void Rpc(byte[] message, TdsWriter response)
        {
            var position = HeadersLength(message);
            var nameLength = BitConverter.ToUInt16(message, position);
            position += 2;
            var isExecuteSql = nameLength == 0xFFFF
                ? BitConverter.ToUInt16(message, position) == SpExecuteSql
                : string.Equals(Encoding.Unicode.GetString(message, position, nameLength * 2), "sp_executesql", StringComparison.OrdinalIgnoreCase);
            position += (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            var values = new List<SqliteParameter>();
            while (position < message.Length)
            {
                var name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
                position += 1 + message[position] * 2 + 1;
                values.Add(new SqliteParameter(name, ReadValue(message, ref position) ?? DBNull.Value));
            }

            if (!isExecuteSql)
            {
                // Only sp_executesql runs; any other procedure call gets error 2812, while SQL
                // Server would execute the named procedure.
                response.Error(2812, "Only sp_executesql is served");
                response.Done(0xFE, DoneError, 0);
                return;
            }
            Execute((string)values[0].Value, values.Skip(2).ToList(), response, true);
            response.Byte(0x79);
            response.Int(0);
            // The return status is always 0 and no output parameter values are sent back.
            response.Done(0xFE, response.ErrorMessage != null ? DoneError : 0, 0);
        }

        /// <summary>
        /// One parameter value (TYPE_INFO and value) as SQLite stores it.
        /// </summary>
        private static object ReadValue(byte[] message, ref int position)
        {
            var type = message[position++];
            switch (type)
            {
                case 0xE7: // NVARCHAR
                case 0xA7: // BIGVARCHAR
                case 0xA5: // BIGVARBINARY
                    var maxLength = BitConverter.ToUInt16(message, position);
                    position += 2 + (type == 0xA5 ? 0 : Collation.Length);
                    var bytes = maxLength == 0xFFFF ? ReadPlp(message, ref position) : ReadShortBytes(message, ref position);
                    if (bytes == null || type == 0xA5)
                        return bytes;
                    return type == 0xE7 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                    position++;
                    var length = message[position++];
                    var start = position;
                    position += length;
                    if (length == 0)
                        return null;
                    if (type == 0x6D)
                        return length == 4 ? BitConverter.ToSingle(message, start) : BitConverter.ToDouble(message, start);
                    if (type == 0x6F)
                        return (length == 4
                            ? BaseDate.AddDays(BitConverter.ToUInt16(message, start)).AddMinutes(BitConverter.ToUInt16(message, start + 2))
                            : BaseDate.AddDays(BitConverter.ToInt32(message, start)).AddMilliseconds(BitConverter.ToUInt32(message, start + 4) * 10 / 3.0))
                            .ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    return length == 1 ? message[start] : length == 2 ? BitConverter.ToInt16(message, start) : length == 4 ? BitConverter.ToInt32(message, start) : BitConverter.ToInt64(message, start);
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served");
            }
        }

        private static byte[] ReadShortBytes(byte[] message, ref int position)
        {
            var length = BitConverter.ToUInt16(message, position);
            position += 2;
            if (length == 0xFFFF)
                return null;
            position += length;
            return message.Skip(position - length).Take(length).ToArray();
        }

        private static byte[] ReadPlp(byte[] message, ref int position)
        {
            var total = BitConverter.ToUInt64(message, position);
            position += 8;
            if (total == ulong.MaxValue)
                return null;
            var value = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(message, position)) != 0)
            {
                value.Write(message, position + 4, chunk);
                position += 4 + chunk;
            }
            position += 4;
            return value.ToArray();
        }

        internal void Execute(string sql, List<SqliteParameter> parameters, TdsWriter response, bool inProcedure)
        {
            var doneToken = inProcedure ? 0xFF : 0xFD;
            try
            {
                var backup = Regex.Match(sql, @"^\s*BACKUP\s+DATABASE\s+\[?(\w+)\]?\s+TO\s+DISK\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
                // Only RESTORE FILELISTONLY is recognised; any other RESTORE falls through to
                // SQLite and fails there.
                var fileList = Regex.Match(sql, @"^\s*RESTORE\s+FILELISTONLY\s+FROM\s+DISK\s*=\s*(?:'([^']*)'|(@\w+))", RegexOptions.IgnoreCase);
                if (backup.Success)
                {
                    Backup(backup.Groups[1].Value, LocalPath(backup.Groups[2].Value));
                }
                else if (fileList.Success)
                {
                    var file = fileList.Groups[1].Success ? fileList.Groups[1].Value : (string)parameters.First(p => p.ParameterName == fileList.Groups[2].Value).Value;
                    var localFile = LocalPath(file);
                    if (!File.Exists(localFile))
                        throw new SqliteException("Cannot open backup device '" + file + "'. Operating system error 2(The system cannot find the file specified.).", 3201);
                    var lines = File.ReadAllLines(localFile).TakeWhile(line => line.Length > 0).Select(line => line.Split('\t')).ToList();
                    // The file list has just the three columns of the backup file, all nvarchar,
                    // where SQL Server returns many more columns with their own types.
                    WriteResult(response, lines[0], lines[0].Select(_ => "nvarchar").ToArray(), lines.Skip(1).Cast<object[]>().ToList());
                    response.Done(doneToken, DoneCount, lines.Count - 1);
                    return;
                }
                else
                {
                    using (var command = _connection.CreateCommand())
                    {
                        // The batch is not T-SQL but SQLite SQL once "dbo." and "(max)" are
                        // removed, so T-SQL-only syntax fails here.
                        command.CommandText = Regex.Replace(Regex.Replace(sql, @"\bdbo\.", string.Empty, RegexOptions.IgnoreCase), @"\(\s*max\s*\)", string.Empty, RegexOptions.IgnoreCase);
                        command.Parameters.AddRange(parameters);
                        using (var reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                    WriteResult(response, reader);
                            }
                            while (reader.NextResult());
                            // One DONE token covers the whole batch, carrying the last statement's
                            // affected-row count, where SQL Server sends a DONE for each
                            // statement.
                            response.Done(doneToken, DoneCount, Math.Max(reader.RecordsAffected, 0));
                            return;
                        }
                    }
                }
                response.Done(doneToken, 0, 0);
            }
            catch (Exception ex) when (ex is SqliteException || ex is IOException || ex is NotSupportedException)
            {
                // SQLite errors carry SQLite result codes as their numbers instead of SQL Server
                // error numbers; only the codes thrown here (3201, 911) match SQL Server's.
                response.Error(ex is SqliteException sqlite ? sqlite.SqliteErrorCode : 50000, ex.Message);
                response.Done(doneToken, DoneError, 0);
            }
        }

        private static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The plain backup file: its file list (LogicalName, PhysicalName, Type), a blank line, and
        /// the database file in base64.
        /// </summary>
        private static void Backup(string database, string file)
        {
            var dataFile = Path.Combine(Program.DataFolder, database + ".db");
            if (!File.Exists(dataFile))
                throw new SqliteException("Database '" + database + "' does not exist.", 911);
            byte[] data;
            using (var stream = new FileStream(dataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                data = copy.ToArray();
            }
            File.WriteAllLines(file, new[]
            {
                "LogicalName\tPhysicalName\tType",
                database + "\t" + dataFile + "\tD",
                database + "_log\t" + Path.ChangeExtension(dataFile, null) + "_log.ldf\tL",
                string.Empty,
                Convert.ToBase64String(data)
            });
        }

        private static void WriteResult(TdsWriter response, SqliteDataReader reader)
        {
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            var types = new string[names.Length];
            var rows = new List<object[]>();
            while (reader.Read())
            {
                if (rows.Count == 0)
                    for (var i = 0; i < types.Length; i++)
                        types[i] = reader.GetDataTypeName(i).ToLowerInvariant();
                var row = new object[names.Length];
                reader.GetValues(row);
                rows.Add(row);
            }
            if (rows.Count == 0)
                for (var i = 0; i < types.Length; i++)
                    types[i] = "nvarchar";
            WriteResult(response, names, types, rows);
        }

        /// <summary>
        /// COLMETADATA and ROW tokens; each column's wire type follows its declared SQLite type.
        /// </summary>
        private static void WriteResult(TdsWriter response, string[] names, string[] types, List<object[]> rows)
        {
            // Integer columns are always sent as 8-byte INTN and numeric ones as 8-byte FLTN, so a
            // column declared int arrives as bigint, unlike SQL Server, which keeps the declared
            // type.
            var kinds = types.Select(type =>
                type.Contains("date") || type.Contains("time") ? 0x6F :
                type.Contains("bit") ? 0x68 :
                type.Contains("bin") || type.Contains("image") || type.Contains("blob") ? 0xA5 :
                type.Contains("int") ? 0x26 :
                type.Contains("real") || type.Contains("float") || type.Contains("double") || type.Contains("dec") || type.Contains("num") ? 0x6D : 0xE7).ToArray();
            response.Byte(0x81);
            response.UShort(names.Length);
            for (var i = 0; i < names.Length; i++)
            {
                response.Int(0);
                response.UShort(0x0001);
                response.Byte(kinds[i]);
                if (kinds[i] == 0xA5 || kinds[i] == 0xE7)
                {
                    response.UShort(0xFFFF);
                    if (kinds[i] == 0xE7)
                        response.Bytes(Collation);
                }
                else
                {
                    response.Byte(kinds[i] == 0x68 ? 1 : 8);
                }
                response.BVarChar(names[i]);
            }

            foreach (var row in rows)
            {
                response.Byte(0xD1);
                for (var i = 0; i < names.Length; i++)
                    WriteValue(response, kinds[i], row[i] is DBNull ? null : row[i]);
            }
        }

        private static void WriteValue(TdsWriter response, int kind, object value)
        {
            if (kind == 0xA5 || kind == 0xE7)
            {
                if (value == null)
                {
                    response.Long(-1);
                    return;
                }
                var bytes = kind == 0xE7 ? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture))
                    : value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                response.Long(bytes.Length);
                if (bytes.Length > 0)
                {
                    response.Int(bytes.Length);
                    response.Bytes(bytes);
                }
                response.Int(0);
                return;
            }
            if (value == null)
            {
                response.Byte(0);
                return;
            }
            switch (kind)
            {
                case 0x68:
                    response.Byte(1);
                    response.Byte(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0);
                    break;
                case 0x26:
                    response.Byte(8);
                    response.Long(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case 0x6D:
                    response.Byte(8);
                    response.Bytes(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                    break;
                default:
                    var date = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    response.Byte(8);
                    response.Int((date.Date - BaseDate).Days);
                    response.Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
            }
        }

        public void Dispose()
        {
            if (_connection != null)
                _connection.Dispose();
            if (_client != null)
                _client.Close();
        }
    }
}
