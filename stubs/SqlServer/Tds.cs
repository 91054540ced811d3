// Stands in for SQL Server: one client connection speaking TDS 7.4 (PRELOGIN without encryption,
// LOGIN7, SQL batches, sp_executesql RPCs), answered from SQLite files.
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

class Tds
{
    readonly Stream net;
    readonly Server srv;
    SqliteConnection db;
    string dbName;
    int packetSize = 4096;
    static readonly bool Debug = Environment.GetEnvironmentVariable("SQLSTANDIN_DEBUG") != null;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

    public Tds(TcpClient c, Server s) { net = c.GetStream(); srv = s; }

    public void Run()
    {
        try
        {
            while (Read(out byte type, out byte[] msg))
            {
                var o = new MemoryStream();
                switch (type)
                {
                    case 0x12: PreLogin(o); break;
                    case 0x10: if (!Login(msg, o)) { Send(o); return; } break;
                    case 0x01: Batch(msg, o); break;
                    case 0x03: Rpc(msg, o); break;
                    // An attention is only acknowledged. Each request has already run to its end
                    // before the next message is read, so there is nothing left to cancel.
                    case 0x06: Done(o, 0xFD, 0x20, 0); break;
                    default: Error(o, 40000, 16, $"Unsupported TDS message type {type}."); Done(o, 0xFD, 2, 0); break;
                }
                Send(o);
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { db?.Dispose(); net.Dispose(); }
    }

    bool Read(out byte type, out byte[] msg)
    {
        var all = new MemoryStream();
        var h = new byte[8];
        type = 0; msg = null;
        while (true)
        {
            if (!Fill(h)) return false;
            type = h[0];
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(body)) return false;
            all.Write(body);
            if ((h[1] & 1) != 0) break;
        }
        msg = all.ToArray();
        return true;
    }

    bool Fill(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = net.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    void Send(MemoryStream o)
    {
        var data = o.ToArray();
        int max = packetSize - 8, id = 1;
        for (int off = 0; off < data.Length || off == 0; off += max)
        {
            int n = Math.Min(max, data.Length - off);
            var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(off + n >= data.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[5] = 0x34; p[6] = (byte)id++;
            Array.Copy(data, off, p, 8, n);
            net.Write(p);
            if (data.Length == 0) break;
        }
        net.Flush();
    }

    static void PreLogin(MemoryStream o)
    {
        // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, terminator.
        byte[][] opts = { new byte[] { 15, 0, 7, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++)
        {
            o.Write(new[] { (byte)i, (byte)(off >> 8), (byte)off, (byte)0, (byte)opts[i].Length });
            off += opts[i].Length;
        }
        o.WriteByte(0xFF);
        foreach (var b in opts) o.Write(b);
    }

    bool Login(byte[] m, MemoryStream o)
    {
        string Str(int at, bool pwd = false)
        {
            int ib = BitConverter.ToUInt16(m, at), cch = BitConverter.ToUInt16(m, at + 2);
            var b = m.AsSpan(ib, cch * 2).ToArray();
            if (pwd) for (int i = 0; i < b.Length; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)((x << 4 | x >> 4) & 0xFF); }
            return Encoding.Unicode.GetString(b);
        }
        int req = BitConverter.ToInt32(m, 8);
        if (req >= 512 && req <= 32767) packetSize = req;
        string user = Str(40), pass = Str(44, true), want = Str(68);
        if (want == "") want = "master";
        if (Debug) Console.Error.WriteLine($"login [{user}] [{pass}] [{want}]");
        if (!srv.CheckLogin(user, pass))
        {
            Error(o, 18456, 14, $"Login failed for user '{user}'.", 1);
            Done(o, 0xFD, 2, 0);
            return false;
        }
        try { (db, dbName) = srv.Open(want); }
        catch (Exception)
        {
            Error(o, 4060, 11, $"Cannot open database \"{want}\" requested by the login. The login failed.", 1);
            Error(o, 18456, 14, $"Login failed for user '{user}'.", 1);
            Done(o, 0xFD, 2, 0);
            return false;
        }
        EnvChange(o, 1, BVar(dbName), BVar("master"));
        EnvChange(o, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        EnvChange(o, 4, BVar(packetSize.ToString()), BVar(packetSize.ToString()));
        var ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0, 0, 4 });
        ack.Write(BVar("Microsoft SQL Server"));
        ack.Write(new byte[] { 15, 0, 7, 0xD0 });
        o.WriteByte(0xAD); U16(o, ack.Length); o.Write(ack.ToArray());
        Done(o, 0xFD, 0, 0);
        return true;
    }

    void Batch(byte[] m, MemoryStream o)
    {
        int skip = BitConverter.ToInt32(m, 0);
        Execute(Encoding.Unicode.GetString(m, skip, m.Length - skip), new Dictionary<string, object>(), o, false);
    }

    void Rpc(byte[] m, MemoryStream o)
    {
        int p = BitConverter.ToInt32(m, 0);
        int nameLen = BitConverter.ToUInt16(m, p); p += 2;
        string proc = nameLen == 0xFFFF ? "#" + BitConverter.ToUInt16(m, p) : Encoding.Unicode.GetString(m, p, nameLen * 2);
        p += nameLen == 0xFFFF ? 2 : nameLen * 2;
        p += 2; // option flags
        var args = new List<(string, object)>();
        try
        {
            while (p < m.Length && m[p] != 0xFF && m[p] != 0x80)
            {
                string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                p += 1 + m[p] * 2 + 1;
                args.Add((name.TrimStart('@').ToLowerInvariant(), Value.ReadParam(m, ref p)));
            }
        }
        catch (Exception e) { Error(o, 8016, 16, "Bad RPC parameter: " + e.Message); Done(o, 0xFE, 2, 0); return; }
        // Only sp_executesql is run, whether named or given as procedure id 10. SQL Server would
        // execute any named stored procedure, but here every other name fails with 2812.
        if (proc != "#10" && !proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || args.Count == 0)
        {
            Error(o, 2812, 16, $"Could not find stored procedure '{proc}'.");
            Done(o, 0xFE, 2, 0);
            return;
        }
        var prm = args.Skip(2).ToDictionary(a => a.Item1, a => a.Item2);
        Execute(args[0].Item2 as string ?? "", prm, o, true);
    }

    void Execute(string sql, Dictionary<string, object> prm, MemoryStream o, bool rpc)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            string text = TSql.Rewrite(sql, dbName);
            if (Debug) Console.Error.WriteLine($"[{dbName}] {text}");
            if (text.Contains("sys.", StringComparison.OrdinalIgnoreCase) || text.Contains("OBJECT_ID", StringComparison.OrdinalIgnoreCase)) srv.RefreshSys(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = text;
            cmd.CommandTimeout = 60;
            foreach (var (k, v) in prm)
                if (text.Contains("@" + k)) cmd.Parameters.AddWithValue("@" + k, v ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            var sets = new List<(MemoryStream, long)>();
            do
            {
                if (r.FieldCount == 0) continue;
                var rs = new MemoryStream();
                Value.WriteResult(r, rs, out long rows);
                sets.Add((rs, rows));
            } while (r.NextResult());
            bool dml = r.RecordsAffected >= 0;
            for (int i = 0; i < sets.Count; i++)
            {
                sets[i].Item1.WriteTo(o);
                Done(o, done, (ushort)(rpc || dml || i < sets.Count - 1 ? 0x11 : 0x10), sets[i].Item2);
            }
            if (dml || sets.Count == 0) Done(o, done, (ushort)((dml ? 0x10 : 0) | (rpc ? 1 : 0)), Math.Max(r.RecordsAffected, 0));
        }
        catch (Exception e) when (e is SqliteException || e is InvalidOperationException || e is FormatException || e is ArgumentException || e is OverflowException)
        {
            var msg = System.Text.RegularExpressions.Regex.Replace(e.Message, @"^SQLite Error \d+: '?|'?\.?$", "");
            var bad = System.Text.RegularExpressions.Regex.Match(msg, @"^no such (table|column): (.*)$");
            // Only missing tables (208), missing columns (207) and syntax errors (102) get SQL
            // Server's numbers. Any other failure is reported as 50000 with the exception's text.
            int num = bad.Success ? (bad.Groups[1].Value == "table" ? 208 : 207) : msg.Contains("syntax error") ? 102 : 50000;
            Error(o, num, 16, bad.Success ? $"Invalid {(num == 208 ? "object" : "column")} name '{bad.Groups[2].Value}'." : msg + ".");
            Done(o, rpc ? (byte)0xFE : (byte)0xFD, 2, 0);
            return;
        }
        if (rpc)
        {
            o.WriteByte(0x79); o.Write(BitConverter.GetBytes(0));
            Done(o, 0xFE, 0, 0);
        }
    }

    static void Done(MemoryStream o, byte token, ushort status, long rows)
    {
        // The current-command field is fixed for each token kind, rather than following the kind
        // of statement that ran.
        o.WriteByte(token); U16(o, status); U16(o, token == 0xFD ? 0xC1 : 0xE0); o.Write(BitConverter.GetBytes(rows));
    }

    void Error(MemoryStream o, int number, byte cls, string text, byte state = 1)
    {
        var e = new MemoryStream();
        e.Write(BitConverter.GetBytes(number)); e.WriteByte(state); e.WriteByte(cls);
        U16(e, text.Length); e.Write(Encoding.Unicode.GetBytes(text));
        // The server name is fixed, the procedure name is empty and the line number is always 1,
        // whatever statement failed.
        e.Write(BVar("SqlServer stand-in")); e.Write(BVar("")); e.Write(BitConverter.GetBytes(1));
        o.WriteByte(0xAA); U16(o, (int)e.Length); e.WriteTo(o);
    }

    static void EnvChange(MemoryStream o, byte type, byte[] nw, byte[] old)
    {
        o.WriteByte(0xE3); U16(o, 1 + nw.Length + old.Length); o.WriteByte(type); o.Write(nw); o.Write(old);
    }

    public static byte[] BVar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
    public static void U16(Stream o, long v) { o.WriteByte((byte)v); o.WriteByte((byte)(v >> 8)); }
}
