// Stands in for SQL Server, the accounting program's database server: listens for TDS on
// 127.0.0.1:<port> and keeps each database in a SQLite file in the data folder, made from seed/*.sql
// on first start. Usage: SqlServer <port=14333> [dataDir=bin/.../data] [accountingDir=stubs/accounting]
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

class Server
{
    readonly string dataDir;
    static readonly ConditionalWeakTable<SqliteConnection, Dictionary<string, long>> Ids = new();

    static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        int port = args.Length > 0 ? int.Parse(args[0]) : 14333;
        var data = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data"));
        var acct = args.Length > 2 ? args[2] : FindAccounting();
        var s = new Server(data);
        if (acct != null) s.WriteInvoices(acct);
        // Accepts connections only from this machine, unlike SQL Server, which can listen on all
        // network addresses.
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        Console.WriteLine($"SqlServer stand-in listening on 127.0.0.1:{port}, data in {data}");
        while (true)
        {
            var c = l.AcceptTcpClient();
            c.NoDelay = true;
            new Thread(() => new Tds(c, s).Run()) { IsBackground = true }.Start();
        }
    }

    static string FindAccounting()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "accounting", "system", "__Sys__.cfg"))) return Path.Combine(d.FullName, "accounting");
        return null;
    }

    Server(string dir)
    {
        dataDir = dir;
        Directory.CreateDirectory(dir);
        var seeds = Path.Combine(AppContext.BaseDirectory, "seed");
        foreach (var f in Directory.GetFiles(seeds, "*.sql"))
        {
            var target = Path.Combine(dir, Path.GetFileNameWithoutExtension(f) + ".db");
            if (File.Exists(target)) continue;
            var sql = string.Join("\n", File.ReadAllLines(f).Select(line => line.StartsWith("--include ") ? File.ReadAllText(Path.Combine(seeds, line.Substring(10).Trim())) : line));
            var tmp = target + ".tmp";
            File.Delete(tmp);
            using (var c = Connect(tmp))
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            File.Move(tmp, target);
        }
    }

    Dictionary<string, string> Files() => Directory.GetFiles(dataDir, "*.db")
        .ToDictionary(Path.GetFileNameWithoutExtension, f => f, StringComparer.OrdinalIgnoreCase);

    static SqliteConnection Connect(string file)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 60 }.ToString());
        c.Open();
        var ids = Ids.GetValue(c, _ => new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase));
        TSql.AddFunctions(c, n => ids.TryGetValue(n, out var v) ? v : null);
        return c;
    }

    public bool CheckLogin(string user, string pass)
    {
        using var c = Connect(Files()["master"]);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT password FROM logins WHERE name = @n";
        cmd.Parameters.AddWithValue("@n", user);
        return cmd.ExecuteScalar() is string p && p == pass;
    }

    // Opens the named database as main, with the others attached under their names for [db].[dbo].[t].
    public (SqliteConnection, string) Open(string name)
    {
        var files = Files();
        var key = files.Keys.First(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
        var c = Connect(files[key]);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "ATTACH DATABASE ':memory:' AS sys; CREATE TABLE sys.tables(name TEXT COLLATE NOCASE, object_id INT);" +
            "CREATE TABLE sys.columns(name TEXT COLLATE NOCASE, object_id INT, column_id INT); CREATE TABLE sys.indexes(name TEXT COLLATE NOCASE, object_id INT, index_id INT);";
        // Three-part names reach other databases only because every other data file is attached
        // when a database is opened. SQL Server resolves such names without any attach step.
        foreach (var (k, f) in files.Where(x => x.Key != key))
            cmd.CommandText += $"ATTACH DATABASE '{f.Replace("'", "''")}' AS [{k}];";
        cmd.ExecuteNonQuery();
        RefreshSys(c);
        return (c, key);
    }

    // sys.tables, sys.columns, sys.indexes and OBJECT_ID from the current database's schema.
    public void RefreshSys(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"DELETE FROM sys.tables; DELETE FROM sys.columns; DELETE FROM sys.indexes;
            INSERT INTO sys.tables SELECT name, rowid FROM main.sqlite_master WHERE type = 'table';
            INSERT INTO sys.columns SELECT c.name, t.object_id, c.cid + 1 FROM sys.tables t, pragma_table_info(t.name, 'main') c;
            INSERT INTO sys.indexes SELECT i.name, t.object_id, i.seq + 1 FROM sys.tables t, pragma_index_list(t.name, 'main') i;
            SELECT name, object_id FROM sys.tables;";
        var ids = Ids.GetValue(c, _ => new());
        ids.Clear();
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids[r.GetString(0)] = r.GetInt64(1);
    }

    // The invoice files the accounting program writes for each tax-payer company, from its database
    // (invoices of the newest fiscal period): <accountingDir>/invoices/<database>.json.
    void WriteInvoices(string acct)
    {
        var files = Files();
        var names = new List<string>();
        using (var sys = Connect(files["__Sys__"]))
        using (var cmd = sys.CreateCommand())
        {
            cmd.CommandText = "SELECT MdbPath FROM __WorkSpace__ WHERE Id IN (SELECT WSId FROM __TaxPayerWorkSpace__)";
            using var r = cmd.ExecuteReader();
            while (r.Read()) names.Add(Path.GetFileNameWithoutExtension(r.GetString(0).Replace('\\', '/')));
        }
        foreach (var name in names.Where(files.ContainsKey))
        {
            using var c = Connect(files[name]);
            var invoices = new List<object>();
            foreach (var f in Query(c, @"SELECT Id, FPId, FactorNo, FactorType, SPDate, ETime FROM __SPFactor__
                WHERE FPId = (SELECT MAX(Id) FROM __FiscalPeriod__) AND Cancelled = 0 ORDER BY SPDate, ETime, Id"))
            {
                var body = Query(c, $@"SELECT a.MerchandiseId, m.TaxCode, a.Amount, a.UnitPrice, a.Discount FROM __SPArticle__ a
                    JOIN __Merchandise__ m ON m.Id = a.MerchandiseId AND m.FPId = a.FPId WHERE a.SPId = {f[0]} AND a.FPId = {f[1]} ORDER BY a.Id")
                    .Select(a =>
                    {
                        decimal am = Convert.ToDecimal(a[2]), fee = Convert.ToDecimal(a[3]), dis = Convert.ToDecimal(a[4]), vam = Math.Round((am * fee - dis) * 0.10m);
                        return new { SPFId = f[0], FPId = f[1], MerchandiseId = a[0], sstid = a[1], sstt = "", am, fee, dis, vra = 10, vam, tsstam = am * fee - dis + vam };
                    }).ToList();
                if (body.Count == 0) continue;
                var when = TSql.ParseDate(f[4]).Value.Date + TSql.ParseDate(f[5]).Value.TimeOfDay;
                long ms = (long)(when - DateTime.UnixEpoch).TotalMilliseconds;
                invoices.Add(new
                {
                    header = new
                    {
                        SPFId = f[0], FPId = f[1], FactorNo = f[2].ToString(), Taxid = "", inno = "", indatim = ms, indati2m = ms,
                        Inty = 1, inp = 1, ins = Convert.ToInt32(f[3]) == 3 ? 4 : 1, tob = 2, setm = 1, tbill = body.Sum(b => b.tsstam), irtaxid = ""
                    },
                    body
                });
            }
            var path = Path.Combine(acct, "invoices", name + ".json");
            var json = JsonSerializer.Serialize(invoices, new JsonSerializerOptions { WriteIndented = true });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path) || File.ReadAllText(path) != json) File.WriteAllText(path, json);
        }
    }

    static List<object[]> Query(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (r.Read()) { var a = new object[r.FieldCount]; r.GetValues(a); rows.Add(a); }
        return rows;
    }
}
