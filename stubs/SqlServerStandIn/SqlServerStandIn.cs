// A stand-in for SQL Server, for running the preflight checks where no SQL Server can run. It
// speaks just enough TDS 7.4 on 127.0.0.1 for System.Data.SqlClient to log in and to run the
// statements that Preflight sends, and computes every answer from its settings and the statement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SQLPlannerSetup.Stubs
{
    public class SqlServerStandIn
    {
        // Login name -> { password, "sysadmin" or null }.
        readonly Dictionary<string, string[]> logins = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        readonly int requestedPort = 1433;
        readonly int version = 16;
        readonly string edition = "Express Edition (64-bit)";
        readonly string machine = Environment.MachineName;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        TcpListener listener;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        // Settings: --port N, --login NAME:PASSWORD[:sysadmin] (repeatable), --version N,
        // --edition TEXT, --machine NAME.
        public SqlServerStandIn(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port":    requestedPort = int.Parse(args[i + 1]); break;
                    case "--version": version = int.Parse(args[i + 1]); break;
                    case "--edition": edition = args[i + 1]; break;
                    case "--machine": machine = args[i + 1]; break;
                    case "--login":
                        string[] parts = args[i + 1].Split(':');
                        logins[parts[0]] = new[] { parts[1], parts.Length > 2 ? parts[2] : null };
                        break;
                    default: throw new ArgumentException("Unknown setting " + args[i]);
                }
            }
        }

        public static void Main(string[] args)
        {
            var server = new SqlServerStandIn(args);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }   // Stop() ends the accept loop
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }

        class SqlError : Exception
        {
            public readonly int Number;
            public SqlError(int number, string message) : base(message) { Number = number; }
        }

        // One connection: PRELOGIN, LOGIN7, then batches and RPCs until the client closes it.
        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream s = client.GetStream())
            try
            {
                string[] login = null;
                byte type;
                byte[] msg;
                while ((msg = ReadMessage(s, out type)) != null)
                {
                    var w = new BinaryWriter(new MemoryStream());
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION and ENCRYPTION (0x02, not supported), so no TLS follows.
                        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, (byte)version, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        string user = LoginString(msg, 40, false);
                        string password = LoginString(msg, 44, true);
                        if (!logins.TryGetValue(user, out login) || login[0] != password)
                        {
                            Error(w, new SqlError(18456, "Login failed for user '" + user + "'."), 14);
                            WriteMessage(s, w);
                            return;
                        }
                        string packetSize = BitConverter.ToInt32(msg, 8).ToString();
                        // Reports 4096 as the new packet size and the client's request as the old
                        // one, whatever the client asked for; SQL Server normally grants the size
                        // the client requests.
                        Token(w, 0xE3, b => { b.Write((byte)4); BVarChar(b, "4096"); BVarChar(b, packetSize); });
                        Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
                        Token(w, 0xAD, b =>
                        {
                            b.Write((byte)1);
                            b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                            BVarChar(b, "SQL Server stand-in");
                            b.Write(new byte[] { (byte)version, 0, 0, 0 });
                        });
                        Done(w, 0, 0);
                    }
                    else if (type == 1 || type == 3)
                    {
                        try
                        {
                            Run(w, type == 1 ? BatchText(msg) : RpcText(msg), login[1] == "sysadmin");
                        }
                        catch (SqlError e)
                        {
                            w = new BinaryWriter(new MemoryStream());
                            Error(w, e, 16);
                        }
                    }
                    else continue;
                    WriteMessage(s, w);
                }
            }
            catch (IOException) { }   // the client dropped the connection
        }

        static byte[] ReadMessage(Stream s, out byte type)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(s, header)) return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(s, body)) return null;
                payload.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return payload.ToArray();
        }

        static bool ReadFully(Stream s, byte[] buffer)
        {
            for (int got = 0, n; got < buffer.Length; got += n)
                if ((n = s.Read(buffer, got, buffer.Length - got)) <= 0) return false;
            return true;
        }

        // Sends the tokens as tabular-result packets of at most 4096 bytes.
        static void WriteMessage(Stream s, BinaryWriter w)
        {
            byte[] data = ((MemoryStream)w.BaseStream).ToArray();
            int offset = 0;
            do
            {
                int n = Math.Min(4088, data.Length - offset);
                bool last = offset + n == data.Length;
                s.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 }, 0, 8);
                s.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
        }

        // A LOGIN7 string, found by its offset and length (in characters) at pos. Password bytes
        // come XORed with 0xA5 after their nibbles were swapped.
        static string LoginString(byte[] msg, int pos, bool password)
        {
            int offset = BitConverter.ToUInt16(msg, pos), length = BitConverter.ToUInt16(msg, pos + 2) * 2;
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                int b = msg[offset + i];
                if (password) { b ^= 0xA5; b = ((b << 4) | (b >> 4)) & 0xFF; }
                bytes[i] = (byte)b;
            }
            return Encoding.Unicode.GetString(bytes);
        }

        // A SQL batch: ALL_HEADERS, then the statement.
        static string BatchText(byte[] msg)
        {
            int skip = BitConverter.ToInt32(msg, 0);
            return Encoding.Unicode.GetString(msg, skip, msg.Length - skip);
        }

        // An sp_executesql call: ALL_HEADERS, proc id, option flags, then NVARCHAR parameters:
        // the statement, its declaration and the values, each put in its place in the statement.
        static string RpcText(byte[] msg)
        {
            var r = new BinaryReader(new MemoryStream(msg));
            r.ReadBytes(r.ReadInt32() - 4);
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
                throw new SqlError(2812, "Only sp_executesql is served.");
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, string>>();
            while (r.BaseStream.Position < msg.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                if (r.ReadByte() != 0xE7) throw new SqlError(8016, "Only NVARCHAR parameters are served.");
                r.ReadBytes(2 + 5);
                int length = r.ReadUInt16();
                values.Add(new KeyValuePair<string, string>(name,
                    length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length))));
            }
            string statement = values[0].Value;
            // Values are pasted into the statement as N'...' literals or NULL instead of being
            // bound as parameters the way SQL Server binds them; values[1], the declaration, is
            // skipped.
            for (int i = 2; i < values.Count; i++)
            {
                string literal = values[i].Value == null ? "NULL" : "N'" + values[i].Value.Replace("'", "''") + "'";
                statement = Regex.Replace(statement, Regex.Escape(values[i].Key) + @"\b", literal.Replace("$", "$$"));
            }
            return statement;
        }

        // A result column: Chars is 0 for INT, else the NVARCHAR length.
        class Column
        {
            public string Name = "";
            public object Value;
            public int Chars;
        }

        // The statement being run, one for each connection's thread.
        [ThreadStatic] static List<string> tokens;
        [ThreadStatic] static int pos;

        static string Next()
        {
            if (pos >= tokens.Count) throw Syntax(tokens[tokens.Count - 1]);
            return tokens[pos++];
        }

        static void Expect(string token)
        {
            string t = Next();
            if (!t.Equals(token, StringComparison.OrdinalIgnoreCase))
                throw Syntax(t);
        }

        static SqlError Syntax(string near) { return new SqlError(102, "Incorrect syntax near '" + near + "'."); }

        static string StringLiteral()
        {
            string t = Next();
            if (!t.EndsWith("'") || t.Length < 2) throw Syntax(t);
            return t.Substring(t.IndexOf('\'') + 1, t.Length - t.IndexOf('\'') - 2).Replace("''", "'");
        }

        void Run(BinaryWriter w, string sql, bool sysadmin)
        {
            tokens = new List<string>();
            foreach (Match m in Regex.Matches(sql, @"N?'(?:[^']|'')*'|\w+|\S"))
                tokens.Add(m.Value);
            pos = 1;
            List<Column> columns;
            string first = tokens.Count == 0 ? "" : tokens[0];
            // Only a SELECT list of expressions with no FROM, or RESTORE HEADERONLY, is
            // understood, and anything else gives error 102 where SQL Server would run it.
            if (first.ToUpperInvariant() == "SELECT")
            {
                columns = new List<Column> { Expression(sysadmin) };
                while (pos < tokens.Count) { Expect(","); columns.Add(Expression(sysadmin)); }
            }
            else if (first.ToUpperInvariant() == "RESTORE")
            {
                Expect("HEADERONLY"); Expect("FROM"); Expect("DISK"); Expect("=");
                columns = BackupHeader(StringLiteral());
                if (pos < tokens.Count) throw Syntax(tokens[pos]);
            }
            else throw Syntax(first);
            Rows(w, columns);
        }

        Column Expression(bool sysadmin)
        {
            string t = Next();
            int number;
            if (int.TryParse(t, out number)) return new Column { Value = number };
            switch (t.ToUpperInvariant())
            {
                case "IS_SRVROLEMEMBER":
                    Expect("(");
                    string role = StringLiteral();
                    Expect(")");
                    // Only the sysadmin flag given with --login is known, so every other role
                    // gives 0.
                    return new Column { Value = sysadmin && role.Equals("sysadmin", StringComparison.OrdinalIgnoreCase) ? 1 : 0 };
                case "SERVERPROPERTY":
                    Expect("(");
                    string property = StringLiteral().ToUpperInvariant();
                    Expect(")");
                    // Only ProductMajorVersion, MachineName and Edition come from the settings;
                    // every other property gives NULL here, including the ones SQL Server answers.
                    return new Column
                    {
                        Chars = 128,
                        Value = property == "PRODUCTMAJORVERSION" ? version.ToString() : property == "MACHINENAME" ? machine : property == "EDITION" ? edition : null
                    };
                case "ISNULL":
                    Expect("(");
                    Column value = Expression(sysadmin);
                    Expect(",");
                    Column replacement = Expression(sysadmin);
                    Expect(")");
                    if (value.Value == null) value.Value = replacement.Value;
                    return value;
                case "CAST":
                    Expect("(");
                    Column c = Expression(sysadmin);
                    Expect("AS");
                    if (Next().Equals("INT", StringComparison.OrdinalIgnoreCase))
                    {
                        int converted = 0;
                        if (c.Value != null && !int.TryParse(c.Value.ToString(), out converted))
                            throw new SqlError(245, "Conversion failed when converting the nvarchar value '" + c.Value + "' to data type int.");
                        c.Chars = 0;
                        if (c.Value != null) c.Value = converted;
                    }
                    else
                    {
                        pos--;
                        Expect("NVARCHAR"); Expect("(");
                        if (!int.TryParse(Next(), out c.Chars)) throw Syntax(tokens[pos - 1]);
                        Expect(")");
                        if (c.Value != null) c.Value = c.Value.ToString();
                    }
                    Expect(")");
                    return c;
            }
            throw Syntax(t);
        }

        // The stand-in's backup files are text: one Name=Value line for each header column.
        static List<Column> BackupHeader(string path)
        {
            // SQL Server reads a real backup and returns a fixed set of header columns for each
            // backup set; this returns one row holding just the columns the text file names.
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception e)
            {
                throw new SqlError(3201, "Cannot open backup device '" + path + "'. Operating system error (" + e.Message + ").");
            }
            var columns = new List<Column>();
            foreach (string line in lines)
            {
                Match m = Regex.Match(line, @"^(\w+)=(.*)$");
                if (!m.Success) continue;
                int number;
                string value = m.Groups[2].Value;
                columns.Add(int.TryParse(value, out number)
                    ? new Column { Name = m.Groups[1].Value, Value = number }
                    : new Column { Name = m.Groups[1].Value, Value = value, Chars = Math.Max(1, value.Length) });
            }
            if (columns.Count == 0)
                throw new SqlError(3241, "The media family on device '" + path + "' is incorrectly formed.");
            return columns;
        }

        // COLMETADATA, one ROW and DONE. Every column is nullable INTN or NVARCHAR.
        static void Rows(BinaryWriter w, List<Column> columns)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (Column c in columns)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                if (c.Chars == 0) w.Write(new byte[] { 0x26, 4 });
                else { w.Write((byte)0xE7); w.Write((ushort)(c.Chars * 2)); w.Write(Collation); }
                BVarChar(w, c.Name);
            }
            w.Write((byte)0xD1);
            foreach (Column c in columns)
            {
                if (c.Chars == 0)
                {
                    if (c.Value == null) w.Write((byte)0);
                    else { w.Write((byte)4); w.Write((int)c.Value); }
                }
                else if (c.Value == null) w.Write((ushort)0xFFFF);
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes((string)c.Value);
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
            Done(w, 0x0010, 1);
        }

        static void Error(BinaryWriter w, SqlError e, byte severity)
        {
            Token(w, 0xAA, b =>
            {
                b.Write(e.Number);
                b.Write((byte)1);
                b.Write(severity);
                b.Write((ushort)e.Message.Length);
                b.Write(Encoding.Unicode.GetBytes(e.Message));
                BVarChar(b, "SqlServerStandIn");
                BVarChar(b, "");
                b.Write(1);
            });
            Done(w, 0x0002, 0);
        }

        static void Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        // A token with a two-byte length ahead of its body.
        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var b = new BinaryWriter(new MemoryStream());
            body(b);
            byte[] bytes = ((MemoryStream)b.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
