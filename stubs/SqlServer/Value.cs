// Stands in for SQL Server: TDS values. Reads RPC parameters and writes result sets typed from the
// declared column types (int, smallint, bigint, float, bit, datetime, nvarchar).
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class Value
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly DateTime Base = new DateTime(1900, 1, 1);
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    enum K { Int, Small, Big, Float, Bit, Date, NVar }

    public static object ReadParam(byte[] m, ref int p)
    {
        byte t = m[p++];
        int len;
        switch (t)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                p++; len = m[p++];
                return len == 0 ? null : Fixed(t, m, (p += len) - len, len);
            case 0x30: return Fixed(0x26, m, (p += 1) - 1, 1);
            case 0x34: return Fixed(0x26, m, (p += 2) - 2, 2);
            case 0x38: return Fixed(0x26, m, (p += 4) - 4, 4);
            case 0x7F: return Fixed(0x26, m, (p += 8) - 8, 8);
            case 0x32: return Fixed(0x68, m, (p += 1) - 1, 1);
            case 0x3B: return Fixed(0x6D, m, (p += 4) - 4, 4);
            case 0x3E: return Fixed(0x6D, m, (p += 8) - 8, 8);
            case 0x3D: return Fixed(0x6F, m, (p += 8) - 8, 8);
            case 0x3A: return Fixed(0x6F, m, (p += 4) - 4, 4);
            case 0x6A: case 0x6C:
                {
                    int scale = m[p + 2]; p += 3; len = m[p++];
                    if (len == 0) return null;
                    var v = new BigInteger(m.AsSpan(p + 1, len - 1), true);
                    // Decimal and numeric parameters become a double, or a long at scale 0, so
                    // digits beyond double precision are lost. SQL Server keeps the exact value.
                    double d = (double)v / Math.Pow(10, scale) * (m[p] == 0 ? -1 : 1);
                    p += len;
                    return scale == 0 ? (object)(long)d : d;
                }
            case 0x28: case 0x29: case 0x2A: case 0x2B:
                {
                    int scale = t == 0x28 ? 0 : m[p++];
                    len = m[p++];
                    if (len == 0) return null;
                    var b = m.AsSpan(p, len); p += len;
                    int tl = t == 0x29 ? len : t == 0x28 ? 0 : len - (t == 0x2B ? 5 : 3);
                    long units = 0;
                    for (int i = tl - 1; i >= 0; i--) units = units << 8 | b[i];
                    var date = t == 0x29 ? Base : DateTime.MinValue.AddDays(b[tl] | b[tl + 1] << 8 | b[tl + 2] << 16);
                    return date.AddTicks(units * (long)Math.Pow(10, 7 - scale)).ToString(TSql.DateFmt, Inv);
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    int max = BitConverter.ToUInt16(m, p); p += 2;
                    bool text = t != 0xA5 && t != 0xAD;
                    if (text) p += 5;
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(m, p); p += 8;
                        if (total == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        for (int c; (c = BitConverter.ToInt32(m, p)) != 0; p += 4 + c) ms.Write(m, p + 4, c);
                        p += 4;
                        data = ms.ToArray();
                    }
                    else
                    {
                        len = BitConverter.ToUInt16(m, p); p += 2;
                        if (len == 0xFFFF) return null;
                        data = m.AsSpan(p, len).ToArray(); p += len;
                    }
                    if (!text) return data;
                    var s = t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                    // Text that SQL Server would turn into a datetime is stored as the stand-in stores datetimes.
                    return Regex.IsMatch(s, @"^\d{4}[-/]\d{1,2}[-/]\d{1,2}( \d{1,2}:\d{2}(:\d{2}(\.\d{1,7})?)?)?$") && TSql.ParseDate(s) is DateTime dt ? dt.ToString(TSql.DateFmt, Inv) : s;
                }
            case 0x63: case 0x23:
                {
                    p += 4 + 5; len = BitConverter.ToInt32(m, p); p += 4;
                    if (len < 0) return null;
                    var s = t == 0x63 ? Encoding.Unicode.GetString(m, p, len) : Encoding.Latin1.GetString(m, p, len);
                    p += len; return s;
                }
        }
        throw new NotSupportedException($"parameter type 0x{t:X2}");
    }

    static object Fixed(byte t, byte[] m, int p, int len)
    {
        switch (t)
        {
            case 0x26: return len == 1 ? m[p] : len == 2 ? BitConverter.ToInt16(m, p) : len == 4 ? BitConverter.ToInt32(m, p) : BitConverter.ToInt64(m, p);
            case 0x68: return m[p] != 0 ? 1L : 0L;
            case 0x6D: return len == 4 ? BitConverter.ToSingle(m, p) : BitConverter.ToDouble(m, p);
            case 0x6E: return len == 4 ? BitConverter.ToInt32(m, p) / 10000.0 : ((long)BitConverter.ToInt32(m, p) << 32 | BitConverter.ToUInt32(m, p + 4)) / 10000.0;
            case 0x24: return new Guid(m.AsSpan(p, 16)).ToString();
            default:
                var d = len == 4 ? Base.AddDays(BitConverter.ToUInt16(m, p)).AddMinutes(BitConverter.ToUInt16(m, p + 2))
                                 : Base.AddDays(BitConverter.ToInt32(m, p)).AddMilliseconds(BitConverter.ToUInt32(m, p + 4) * 10 / 3.0);
                return d.ToString(TSql.DateFmt, Inv);
        }
    }

    static K Declared(string decl)
    {
        decl = decl.ToUpperInvariant();
        return decl.Contains("BIGINT") ? K.Big : decl.Contains("SMALLINT") || decl.Contains("TINYINT") ? K.Small
            : decl.Contains("BIT") ? K.Bit : decl.Contains("INT") ? K.Int
            : Regex.IsMatch(decl, "FLOAT|REAL|DOUBLE|DECIMAL|NUMERIC|MONEY") ? K.Float
            : Regex.IsMatch(decl, "DATE|TIME") ? K.Date : K.NVar;
    }

    public static void WriteResult(SqliteDataReader r, Stream o, out long count)
    {
        int n = r.FieldCount;
        var decl = new string[n];
        for (int i = 0; i < n; i++)
        {
            try { decl[i] = r.GetDataTypeName(i); } catch (InvalidOperationException) { }
            if (decl[i] is "INTEGER" or "REAL" or "TEXT" or "BLOB" or "") decl[i] = null;
        }
        var rows = new List<object[]>();
        while (r.Read()) { var a = new object[n]; r.GetValues(a); rows.Add(a); }
        count = rows.Count;
        var kinds = new K[n];
        var max = new bool[n];
        for (int i = 0; i < n; i++)
        {
            var vals = rows.Select(x => x[i]).Where(v => v is not DBNull).ToList();
            // With no declared type, the column type is guessed from the values. Any text or blob,
            // or no values at all, gives nvarchar. SQL Server always knows a result column's type.
            kinds[i] = decl[i] != null ? Declared(decl[i])
                : vals.Count == 0 || vals.Any(v => v is string || v is byte[]) ? K.NVar
                : vals.Any(v => v is double) ? K.Float
                : vals.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? K.Int : K.Big;
            // A text column becomes nvarchar(max) only when some value is longer than 4000
            // characters, so the same query can report different types for different data.
            max[i] = kinds[i] == K.NVar && vals.Any(v => Text(v).Length > 4000);
        }
        o.WriteByte(0x81); Tds.U16(o, n);
        for (int i = 0; i < n; i++)
        {
            o.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
            switch (kinds[i])
            {
                case K.Int: o.Write(new byte[] { 0x26, 4 }); break;
                case K.Small: o.Write(new byte[] { 0x26, 2 }); break;
                case K.Big: o.Write(new byte[] { 0x26, 8 }); break;
                // Decimal, numeric and money columns are all sent as float, not as SQL Server's
                // exact types.
                case K.Float: o.Write(new byte[] { 0x6D, 8 }); break;
                case K.Bit: o.Write(new byte[] { 0x68, 1 }); break;
                // Date and time columns are all sent as datetime, even where SQL Server would send
                // date, time or datetime2.
                case K.Date: o.Write(new byte[] { 0x6F, 8 }); break;
                default: o.WriteByte(0xE7); Tds.U16(o, max[i] ? 0xFFFF : 8000); o.Write(Collation); break;
            }
            var name = r.GetName(i);
            o.Write(Tds.BVar(name.Contains('(') ? "" : name));
        }
        foreach (var row in rows)
        {
            o.WriteByte(0xD1);
            for (int i = 0; i < n; i++) WriteValue(o, kinds[i], max[i], row[i]);
        }
    }

    static string Text(object v) => v is double d ? d.ToString(Inv) : v is byte[] b ? Convert.ToHexString(b) : v.ToString();

    static void WriteValue(Stream o, K k, bool max, object v)
    {
        if (k != K.NVar)
        {
            byte[] b = null;
            try
            {
                if (v is not DBNull)
                    b = k switch
                    {
                        K.Int => BitConverter.GetBytes(Convert.ToInt32(v, Inv)),
                        K.Small => BitConverter.GetBytes(Convert.ToInt16(v, Inv)),
                        K.Big => BitConverter.GetBytes(Convert.ToInt64(v, Inv)),
                        K.Float => BitConverter.GetBytes(Convert.ToDouble(v, Inv)),
                        K.Bit => new[] { (byte)(Convert.ToDouble(v, Inv) != 0 ? 1 : 0) },
                        _ => TSql.ParseDate(v) is DateTime d ? DateBytes(d) : null,
                    };
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) { }
            o.WriteByte((byte)(b?.Length ?? 0));
            if (b != null) o.Write(b);
            return;
        }
        var s = v is DBNull ? null : Encoding.Unicode.GetBytes(Text(v));
        if (!max) { Tds.U16(o, s?.Length ?? 0xFFFF); if (s != null) o.Write(s); return; }
        if (s == null) { o.Write(BitConverter.GetBytes(ulong.MaxValue)); return; }
        o.Write(BitConverter.GetBytes((ulong)s.Length));
        if (s.Length > 0) { o.Write(BitConverter.GetBytes(s.Length)); o.Write(s); }
        o.Write(BitConverter.GetBytes(0));
    }

    static byte[] DateBytes(DateTime d)
    {
        long ticks = Math.Min((long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)), 300L * 86400 - 1);
        return BitConverter.GetBytes((d.Date - Base).Days).Concat(BitConverter.GetBytes((uint)ticks)).ToArray();
    }
}
