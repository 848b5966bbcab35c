// Stand-in for SQL Server Express, named instance SQLEXPRESS, on 127.0.0.1 only. It answers the
// SQL Server Browser request on UDP 1434, speaks as much TDS 7.4 as System.Data.SqlClient uses
// (no encryption, integrated login taken as it is) and keeps databases, tables, rows and stored
// procedures in memory, carrying out the statements that the installer and its scripts send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

class SqlExpress
{
    class Table { public List<string> Cols = new List<string>(); public List<string[]> Rows = new List<string[]>(); }
    class Database
    {
        public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Procs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
    class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    static readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase) { { "master", new Database() } };

    static void Main()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        new Thread(() => Browse(browser, port)) { IsBackground = true }.Start();
        Console.WriteLine("SQLEXPRESS listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Browse(UdpClient browser, int port)
    {
        byte[] reply = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;SQLEXPRESS;IsClustered;No;Version;9.0.0.0;tcp;" + port + ";;");
        while (true)
        {
            IPEndPoint from = null;
            byte[] request = browser.Receive(ref from);
            if (request.Length < 2 || request[0] != 4 || !Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0').Equals("SQLEXPRESS", StringComparison.OrdinalIgnoreCase))
                continue;
            byte[] answer = new byte[] { 5, (byte)reply.Length, (byte)(reply.Length >> 8) }.Concat(reply).ToArray();
            browser.Send(answer, answer.Length, from);
        }
    }

    static void Serve(TcpClient client)
    {
        string db = "master";
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            while (true)
            {
                byte type, status;
                byte[] message = ReadMessage(stream, out type, out status);
                if (message == null)
                    return;
                if ((status & 0x08) != 0)
                    db = "master"; // a pooled connection's session is reset
                MemoryStream reply = new MemoryStream();
                BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                if (type == 0x12) // PRELOGIN: version, then encryption not supported
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 9, 0, 0, 0, 0, 0, 2 });
                else if (type == 0x10) // LOGIN7: accepted at once
                {
                    w.Write((byte)0xAD);
                    w.Write((ushort)(1 + 4 + 1 + 20 + 4));
                    w.Write((byte)1);
                    w.Write(new byte[] { 0x74, 0, 0, 4 });
                    w.Write((byte)10);
                    w.Write("SQLEXPRESS".ToCharArray());
                    w.Write(new byte[] { 9, 0, 0, 0 });
                    Done(w, 0, 0);
                }
                else if (type == 0x01) // SQL batch after its ALL_HEADERS
                {
                    int skip = BitConverter.ToInt32(message, 0);
                    string sql = Encoding.Unicode.GetString(message, skip, message.Length - skip);
                    try
                    {
                        lock (databases)
                            Execute(w, Tokens(sql), ref db);
                    }
                    catch (SqlError e)
                    {
                        Error(w, e.Number, e.Message);
                    }
                }
                else
                    return;
                Send(stream, reply.ToArray());
            }
        }
    }

    static byte[] ReadMessage(Stream stream, out byte type, out byte status)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = status = 0;
        do
        {
            if (!ReadFully(stream, header))
                return null;
            type = header[0];
            status |= header[1];
            byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(stream, data))
                return null;
            message.Write(data, 0, data.Length);
        } while ((header[1] & 1) == 0);
        return message.ToArray();
    }

    static bool ReadFully(Stream stream, byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0)
                return false;
        return true;
    }

    static void Send(Stream stream, byte[] reply)
    {
        const int size = 4088;
        for (int offset = 0, id = 1; offset == 0 || offset < reply.Length; offset += size, id++)
        {
            int n = Math.Min(size, reply.Length - offset);
            bool last = offset + n >= reply.Length;
            byte[] header = { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 };
            stream.Write(header, 0, 8);
            stream.Write(reply, offset, n);
        }
    }

    static void Done(BinaryWriter w, ushort status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void Error(BinaryWriter w, int number, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 20 + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(message.ToCharArray());
        w.Write((byte)10);
        w.Write("SQLEXPRESS".ToCharArray());
        w.Write((byte)0);
        w.Write(1);
        Done(w, 2, 0);
    }

    static List<string> Tokens(string sql)
    {
        return Regex.Matches(sql, @"'(?:[^']|'')*'|@?[\w.\[\]]+|\S").Cast<Match>().Select(m => m.Value).ToList();
    }

    static string Text(string token)
    {
        return token.StartsWith("'") ? token.Substring(1, token.Length - 2).Replace("''", "'") : token;
    }

    static bool Is(List<string> t, int i, string word)
    {
        return i < t.Count && t[i].Equals(word, StringComparison.OrdinalIgnoreCase);
    }

    static string Expect(List<string> t, int i, string word)
    {
        if (!Is(t, i, word))
            throw Syntax(t, i);
        return t[i];
    }

    static SqlError Syntax(List<string> t, int i)
    {
        return new SqlError(102, "Incorrect syntax near '" + (i < t.Count ? t[i] : t.LastOrDefault()) + "'.");
    }

    static Database Use(string name)
    {
        Database d;
        if (!databases.TryGetValue(name, out d))
            throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
        return d;
    }

    // name, dbo.name, db..name or db.dbo.name: the database and the object's own name.
    static Database Resolve(string name, string db, out string own)
    {
        string[] parts = name.Replace("[", "").Replace("]", "").Split('.');
        own = parts[parts.Length - 1];
        return Use(parts.Length == 3 ? parts[0] : db);
    }

    /// <summary>
    /// Only the statement shapes handled below are understood; any other statement gives error 102
    /// here, where SQL Server would run it.
    /// </summary>
    static void Execute(BinaryWriter w, List<string> t, ref string db)
    {
        string name;
        if (Is(t, 0, "use") && t.Count == 2)
        {
            Use(t[1]);
            db = t[1];
        }
        else if (Is(t, 0, "create") && Is(t, 1, "database") && t.Count == 3)
        {
            if (databases.ContainsKey(t[2]))
                throw new SqlError(1801, "Database '" + t[2] + "' already exists. Choose a different database name.");
            databases[t[2]] = new Database();
        }
        else if (Is(t, 0, "drop") && Is(t, 1, "database") && t.Count == 3)
        {
            if (!databases.ContainsKey(t[2]) || t[2].Equals("master", StringComparison.OrdinalIgnoreCase) || t[2].Equals(db, StringComparison.OrdinalIgnoreCase))
                throw new SqlError(3701, "Cannot drop the database '" + t[2] + "', because it does not exist or you do not have permission.");
            databases.Remove(t[2]);
        }
        else if (Is(t, 0, "create") && Is(t, 1, "table") && Is(t, 3, "("))
        {
            Database d = Resolve(t[2], db, out name);
            Table table = new Table();
            // Only each column's name is kept; its declared type and constraints are dropped, so
            // every value is stored as text, unlike SQL Server, which keeps the declared types.
            for (int i = 4, depth = 1; i < t.Count && depth > 0; i++)
            {
                if (depth == 1 && (t[i - 1] == "(" || t[i - 1] == ","))
                    table.Cols.Add(t[i]);
                depth += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
            }
            if (d.Tables.ContainsKey(name) || d.Procs.ContainsKey(name))
                throw Exists(name);
            d.Tables[name] = table;
        }
        else if (Is(t, 0, "insert"))
        {
            int i = Is(t, 1, "into") ? 2 : 1;
            Table table = Find(t[i], db);
            List<string> cols = table.Cols;
            if (Is(t, ++i, "("))
                cols = List(t, ref i);
            Expect(t, i++, "values");
            List<string> values = List(t, ref i);
            string[] row = new string[table.Cols.Count];
            for (int c = 0; c < cols.Count && c < values.Count; c++)
                row[Column(table, cols[c])] = Is(values, c, "null") ? null : Text(values[c]);
            table.Rows.Add(row);
            Done(w, 0x10, 1);
        }
        else if (Is(t, 0, "select") && Is(t, 2, "from") || Is(t, 0, "select") && Is(t, 5, "from"))
            Select(w, t, db);
        else if (Is(t, 0, "if") && Is(t, 1, "object_id") && Is(t, 2, "(") && Is(t, 4, ")") && Is(t, 5, "is") && Is(t, 6, "not") && Is(t, 7, "null"))
        {
            Database d = Resolve(Text(t[3]), db, out name);
            if (d.Tables.ContainsKey(name) || d.Procs.ContainsKey(name))
                Execute(w, t.Skip(8).ToList(), ref db);
        }
        else if (Is(t, 0, "drop") && Is(t, 1, "procedure") && t.Count == 3)
        {
            Database d = Resolve(t[2], db, out name);
            if (!d.Procs.Remove(name))
                throw new SqlError(3701, "Cannot drop the procedure '" + t[2] + "', because it does not exist or you do not have permission.");
        }
        else if (Is(t, 0, "create") && Is(t, 1, "procedure") && t.Count > 3)
        {
            Database d = Resolve(t[2], db, out name);
            if (d.Tables.ContainsKey(name) || d.Procs.ContainsKey(name))
                throw Exists(name);
            // The procedure's text is stored without being parsed or checked, unlike SQL Server,
            // which compiles the body when the procedure is created.
            d.Procs[name] = string.Join(" ", t);
        }
        else
            throw Syntax(t, 0);
        if (w.BaseStream.Length == 0)
            Done(w, 0, 0);
    }

    static SqlError Exists(string name)
    {
        return new SqlError(2714, "There is already an object named '" + name + "' in the database.");
    }

    static Table Find(string qualified, string db)
    {
        string name;
        Database d = Resolve(qualified, db, out name);
        Table table;
        if (qualified.EndsWith("..sysdatabases", StringComparison.OrdinalIgnoreCase) && d == databases["master"])
        {
            table = new Table();
            table.Cols.Add("name");
            table.Rows.AddRange(databases.Keys.Select(k => new[] { k }));
        }
        else if (!d.Tables.TryGetValue(name, out table))
            throw new SqlError(208, "Invalid object name '" + qualified + "'.");
        return table;
    }

    static int Column(Table table, string name)
    {
        int c = table.Cols.FindIndex(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (c < 0)
            throw new SqlError(207, "Invalid column name '" + name + "'.");
        return c;
    }

    // ( a, b, ... ) from t[i] on; i ends after the ')'.
    static List<string> List(List<string> t, ref int i)
    {
        List<string> items = new List<string>();
        Expect(t, i, "(");
        for (i++; i < t.Count && t[i] != ")"; i += Is(t, i + 1, ",") ? 2 : 1)
            items.Add(t[i]);
        Expect(t, i++, ")");
        return items;
    }

    // SELECT count(*) | column FROM table [WHERE column = 'text']
    static void Select(BinaryWriter w, List<string> t, string db)
    {
        bool count = Is(t, 1, "count");
        if (count && !(Is(t, 2, "(") && Is(t, 3, "*") && Is(t, 4, ")")))
            throw Syntax(t, 2);
        int i = count ? 6 : 3;
        Table table = Find(t[i++], db);
        IEnumerable<string[]> rows = table.Rows;
        if (Is(t, i, "where"))
        {
            int c = Column(table, t[i + 1]);
            Expect(t, i + 2, "=");
            string value = Text(t[i + 3]);
            rows = rows.Where(r => value.Equals(r[c], StringComparison.OrdinalIgnoreCase));
            i += 4;
        }
        if (i < t.Count)
            throw Syntax(t, i);
        string column = count ? "" : t[1];
        w.Write((byte)0x81);
        w.Write((ushort)1);
        w.Write(0);
        w.Write((ushort)(count ? 0 : 1));
        if (count)
            w.Write((byte)0x38);
        else
        {
            // Every selected column is described as nvarchar whatever type it was declared with,
            // where SQL Server sends the column's own type.
            w.Write((byte)0xE7);
            w.Write((ushort)8000);
            w.Write(new byte[] { 9, 4, 0xD0, 0, 0x34 });
        }
        w.Write((byte)column.Length);
        w.Write(column.ToCharArray());
        List<string> values = count ? new List<string> { rows.Count().ToString() } : rows.Select(r => r[Column(table, column)]).ToList();
        foreach (string v in values)
        {
            w.Write((byte)0xD1);
            if (count)
                w.Write(int.Parse(v));
            else if (v == null)
                w.Write((ushort)0xFFFF);
            else
            {
                w.Write((ushort)(v.Length * 2));
                w.Write(v.ToCharArray());
            }
        }
        Done(w, 0x10, values.Count);
    }
}
