// Stands in for SQL Server: turns the T-SQL that the program's DBInt sends into SQLite, and gives
// SQLite the T-SQL functions it uses (CHARINDEX, LEN, CONVERT, DATEADD, OBJECT_ID, ...).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class TSql
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string DateFmt = "yyyy-MM-dd HH:mm:ss.fff";

    public static string Rewrite(string sql, string currentDb)
    {
        // String literals are masked as \x01n\x02 so that no rule below looks inside them.
        var lits = new List<string>();
        sql = Regex.Replace(sql, @"(?<!\w)N?'(?:[^']|'')*'", m =>
        {
            lits.Add(m.Value.StartsWith("N") || m.Value.StartsWith("n") ? m.Value.Substring(1) : m.Value);
            return "\x01" + (lits.Count - 1) + "\x02";
        });
        // [db].[dbo].[t] -> [db].[t] (the database attached under its name), or [t] for the current one.
        sql = Regex.Replace(sql, @"(\[[^\]]+\]|\w+)\s*\.\s*(\[dbo\]|dbo)\s*\.", m =>
        {
            var db = m.Groups[1].Value.Trim('[', ']');
            return db.Equals(currentDb, StringComparison.OrdinalIgnoreCase) ? "" : "[" + db + "].";
        }, I);
        sql = Regex.Replace(sql, @"(?<![\w\].])(\[dbo\]|dbo)\s*\.", "", I);
        sql = Regex.Replace(sql, @"\bCREATE\s+(UNIQUE\s+)?(NON)?CLUSTERED\s+INDEX\b", "CREATE $1INDEX", I);
        sql = Regex.Replace(sql, @"([<>!])\s+=", "$1=");
        sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*(\w+(?:\s*\(\s*(?:\d+|max)\s*\))?)\s*,", "TCONVERT('$1',", I);
        sql = Regex.Replace(sql, @"\bDATEADD\s*\(\s*(\w+)\s*,", "DATEADD('$1',", I);
        sql = Regex.Replace(sql, @"\bLEFT\s*\(", "TLEFT(", I);
        // '+' next to a text literal joins text.
        sql = Regex.Replace(sql, @"\x02\s*\+", "\x02 ||");
        sql = Regex.Replace(sql, @"\+\s*\x01", "|| \x01");
        sql = RewriteValuesAlias(sql);
        sql = RewriteTop(sql);
        sql = Regex.Replace(sql, @"@\w+", m => m.Value.ToLowerInvariant());
        return Regex.Replace(sql, "\x01(\\d+)\x02", m => lits[int.Parse(m.Groups[1].Value)]);
    }

    // FROM (VALUES ...) AS t(a, b)  ->  FROM (SELECT column1 AS a, column2 AS b FROM (VALUES ...)) AS t
    static string RewriteValuesAlias(string sql)
    {
        int from = 0;
        Match m;
        while ((m = new Regex(@"\(\s*VALUES\b", I).Match(sql, from)).Success)
        {
            int close = Close(sql, m.Index + 1);
            var a = new Regex(@"\G\s*AS\s+(\w+)\s*\(([^)]*)\)", I).Match(sql, close + 1);
            from = m.Index + 1;
            if (close < 0 || !a.Success) continue;
            var cols = a.Groups[2].Value.Split(',').Select((c, i) => $"column{i + 1} AS {c.Trim()}");
            var inner = sql.Substring(m.Index + 1, close - m.Index - 1);
            sql = sql.Substring(0, m.Index) + $"(SELECT {string.Join(", ", cols)} FROM ({inner})) AS {a.Groups[1].Value}" + sql.Substring(a.Index + a.Length);
        }
        return sql;
    }

    // SELECT TOP n ... -> SELECT ... LIMIT n, at the end of that SELECT's parentheses.
    static string RewriteTop(string sql)
    {
        // Only a literal count is moved. SQL Server also accepts TOP (@n), TOP ... PERCENT and
        // WITH TIES, and this pattern leaves those untouched.
        var re = new Regex(@"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?\s", I);
        Match m;
        while ((m = re.Match(sql)).Success)
        {
            sql = sql.Substring(0, m.Index) + "SELECT " + m.Groups[1].Value + sql.Substring(m.Index + m.Length);
            int end = Close(sql, m.Index, true);
            sql = sql.Substring(0, end) + " LIMIT " + m.Groups[2].Value + " " + sql.Substring(end);
        }
        return sql;
    }

    // Index of the ')' that closes the group open before 'start' (or of ';' / the end when orEnd).
    static int Close(string s, int start, bool orEnd = false)
    {
        int depth = 0;
        for (int i = start; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && depth-- == 0) return i;
            else if (orEnd && s[i] == ';' && depth == 0) return i;
        }
        return orEnd ? s.Length : -1;
    }

    public static DateTime? ParseDate(object v)
    {
        if (v is string s && DateTime.TryParse(s.Replace('/', '-'), Inv, DateTimeStyles.None, out var d)) return d;
        return null;
    }

    public static void AddFunctions(SqliteConnection c, Func<string, long?> objectId)
    {
        c.CreateFunction("CHARINDEX", (string n, string h) => n == null || h == null ? (long?)null : h.IndexOf(n, StringComparison.OrdinalIgnoreCase) + 1L);
        c.CreateFunction("CHARINDEX", (string n, string h, long s) => n == null || h == null ? (long?)null : h.IndexOf(n, (int)Math.Clamp(s - 1, 0, h.Length), StringComparison.OrdinalIgnoreCase) + 1L);
        c.CreateFunction("LEN", (string s) => s?.TrimEnd(' ').Length);
        c.CreateFunction("REVERSE", (string s) => s == null ? null : new string(s.Reverse().ToArray()));
        c.CreateFunction("SUBSTRING", (string s, long start, long len) =>
        {
            if (s == null) return null;
            long a = Math.Max(start, 1), b = Math.Min(start + len, s.Length + 1);
            // A negative length gives an empty string here, whereas SQL Server raises an error.
            return b <= a ? "" : s.Substring((int)a - 1, (int)(b - a));
        });
        c.CreateFunction("TLEFT", (string s, long n) => s?.Substring(0, (int)Math.Min(n, s.Length)));
        c.CreateFunction("REPLACE", (string s, string f, string t) => s == null || f == null || t == null ? null : f.Length == 0 ? s : Regex.Replace(s, Regex.Escape(f), t.Replace("$", "$$"), I));
        // Returns the time as text in DateFmt rather than as a datetime value, like the other date
        // functions in this class.
        c.CreateFunction("GETDATE", () => DateTime.Now.ToString(DateFmt, Inv));
        // These are fixed strings, whereas SQL Server reports the running instance's own values.
        c.CreateFunction("SERVERPROPERTY", (string p) => p?.ToLowerInvariant() switch
        {
            "collation" => "SQL_Latin1_General_CP1_CI_AS",
            "productversion" => "15.0.2000.5",
            "edition" => "Stand-in",
            _ => null
        });
        c.CreateFunction("OBJECT_ID", (string n) => n == null ? null : objectId(Regex.Replace(n, @"[\[\]]", "").Split('.').Last()));
        c.CreateFunction("DATEADD", (string part, long n, object v) =>
        {
            var d = ParseDate(v);
            if (d == null) return null;
            var r = part.ToLowerInvariant() switch
            {
                "day" or "dd" or "d" => d.Value.AddDays(n),
                "month" or "mm" or "m" => d.Value.AddMonths((int)n),
                "year" or "yy" or "yyyy" => d.Value.AddYears((int)n),
                "hour" or "hh" => d.Value.AddHours(n),
                "minute" or "mi" or "n" => d.Value.AddMinutes(n),
                "second" or "ss" or "s" => d.Value.AddSeconds(n),
                _ => throw new InvalidOperationException($"'{part}' is not a recognized dateadd option.")
            };
            return r.ToString(DateFmt, Inv);
        });
        c.CreateFunction("TCONVERT", (string type, object v) => Convert(type, v, null));
        c.CreateFunction("TCONVERT", (string type, object v, long style) => Convert(type, v, style));
        // Seed helpers: text in the accounting program's code page, dates relative to today, tax ids.
        c.CreateFunction("TADBIR", (string s) => s == null ? null : Encoding.GetEncoding(1252).GetString(Encoding.GetEncoding(1256).GetBytes(s)));
        c.CreateFunction("DAYSAGO", (long n, string time) => DateTime.Today.AddDays(-n).Add(TimeSpan.Parse(time, Inv)).ToString(DateFmt, Inv));
        c.CreateFunction("TAXID", (string mem, string date, long serial) => TaxId(mem, ParseDate(date).Value, serial));
    }

    static object Convert(string type, object v, long? style)
    {
        if (v == null || v is DBNull) return null;
        var t = Regex.Match(type.ToLowerInvariant(), @"^(\w+)(?:\((\d+|max)\))?").Groups;
        switch (t[1].Value)
        {
            case "date": return ParseDate(v)?.ToString("yyyy-MM-dd", Inv);
            case "time": return ParseDate(v)?.ToString("HH:mm:ss.fffffff", Inv);
            case "datetime": return ParseDate(v)?.ToString(DateFmt, Inv);
            case "int": case "bigint": case "smallint": case "bit": return System.Convert.ToInt64(v, Inv);
            case "float": case "real": case "decimal": case "numeric": case "money": return System.Convert.ToDouble(v, Inv);
        }
        string s = v is double dv ? dv.ToString(Inv) : v.ToString();
        if (style != null && ParseDate(v) is DateTime d)
            s = style switch { 23 => d.ToString("yyyy-MM-dd", Inv), 24 or 108 => d.ToString("HH:mm:ss", Inv), 120 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv), _ => d.ToString(DateFmt, Inv) };
        int len = t[2].Success ? (t[2].Value == "max" ? int.MaxValue : int.Parse(t[2].Value)) : 30;
        return s.Length > len ? s.Substring(0, len) : s;
    }

    // Tax id: memory id, days since 1970 (5 hex digits), serial (10 hex digits), Verhoeff check digit
    // over memory id (letters as their character codes) + days (6 decimal digits) + serial (12 decimal digits).
    public static string TaxId(string mem, DateTime date, long serial)
    {
        long days = (long)(date - DateTime.UnixEpoch).TotalDays;
        var dec = string.Concat(mem.Select(ch => char.IsDigit(ch) ? ch.ToString() : ((int)ch).ToString())) + days.ToString("D6") + serial.ToString("D12");
        return (mem + days.ToString("X5") + serial.ToString("X10")).ToUpperInvariant() + Verhoeff(dec);
    }

    static readonly int[,] D = { { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 2, 3, 4, 0, 6, 7, 8, 9, 5 }, { 2, 3, 4, 0, 1, 7, 8, 9, 5, 6 }, { 3, 4, 0, 1, 2, 8, 9, 5, 6, 7 }, { 4, 0, 1, 2, 3, 9, 5, 6, 7, 8 }, { 5, 9, 8, 7, 6, 0, 4, 3, 2, 1 }, { 6, 5, 9, 8, 7, 1, 0, 4, 3, 2 }, { 7, 6, 5, 9, 8, 2, 1, 0, 4, 3 }, { 8, 7, 6, 5, 9, 3, 2, 1, 0, 4 }, { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 } };
    static readonly int[,] P = { { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 5, 7, 6, 2, 8, 3, 0, 9, 4 }, { 5, 8, 0, 3, 7, 9, 6, 1, 4, 2 }, { 8, 9, 1, 6, 0, 4, 3, 5, 2, 7 }, { 9, 4, 5, 3, 1, 2, 6, 8, 7, 0 }, { 4, 2, 8, 6, 5, 7, 3, 9, 0, 1 }, { 2, 7, 9, 3, 8, 0, 6, 4, 1, 5 }, { 7, 0, 4, 6, 9, 1, 3, 2, 5, 8 } };
    static readonly int[] Inv10 = { 0, 4, 3, 2, 1, 5, 6, 7, 8, 9 };
    static int Verhoeff(string num)
    {
        int c = 0;
        for (int i = 0; i < num.Length; i++) c = D[c, P[(i + 1) % 8, num[num.Length - 1 - i] - '0']];
        return Inv10[c];
    }
}
