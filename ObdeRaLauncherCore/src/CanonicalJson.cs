/*
 * Turns a parsed JSON value into one canonical byte string. Bytes walks the value through Write,
 * which sorts object keys with CodePointCompare, escapes strings with WriteString and reprints
 * numbers with WriteNumber and PythonFloat. The output has no whitespace, is pure ASCII and is
 * encoded as UTF-8. A repeated key anywhere in the tree throws, and skipTopLevelKey drops one key
 * from the outermost object only.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace ObdeRa.Launcher.Core;

/// <summary>Python's json.dumps(sort_keys=True) and json.load.</summary>
public static class CanonicalJson
{
    /// <summary>UTF-8 bytes of canonical JSON. Keys sort by Unicode code point; {},[] with no space,
    /// control characters and non-ASCII escaped Python's way, numbers in Python's spelling.</summary>
    public static byte[] Bytes(JsonElement value, string? skipTopLevelKey = null)
    {
        var sb = new StringBuilder();
        Write(sb, value, skipTopLevelKey, top: true);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static void Write(StringBuilder sb, JsonElement e, string? skip, bool top)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                // Properties are collected first because sorting needs all of them.
                var ps = new List<JsonProperty>();
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var p in e.EnumerateObject())
                {
                    // a repeated key could mean one value to the check and another to the reader,
                    // so: refuse.
                    if (!names.Add(p.Name))
                        throw new FormatException("repeated key \"" + p.Name + "\"");
                    // The duplicate check runs before the skip, so even a repeated skipped key
                    // throws.
                    if (!top || skip == null || p.Name != skip) ps.Add(p);
                }
                ps.Sort((a, b) => CodePointCompare(a.Name, b.Name));
                sb.Append('{');
                for (int i = 0; i < ps.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteString(sb, ps[i].Name);
                    sb.Append(':');
                    // Nested objects get null, so the skip applies only at the top level.
                    Write(sb, ps[i].Value, null, top: false);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                bool first = true;
                // Array order is kept as it is.
                foreach (var item in e.EnumerateArray())
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item, null, top: false);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                WriteString(sb, e.GetString()!);
                break;
            case JsonValueKind.Number:
                // The raw text is used so integers beyond double range keep every digit.
                WriteNumber(sb, e.GetRawText());
                break;
            case JsonValueKind.True: sb.Append("true"); break;
            case JsonValueKind.False: sb.Append("false"); break;
            case JsonValueKind.Null: sb.Append("null"); break;
            // Reached for Undefined.
            default: throw new FormatException("unexpected JSON value");
        }
    }

    /// <summary>
    /// Compares whole code points, not UTF-16 units, so U+E000 sorts before U+10000 even though the
    /// surrogate unit 0xD800 is smaller. A shorter prefix sorts first: "a" before "ab".
    /// </summary>
    internal static int CodePointCompare(string a, string b)
    {
        var i = a.EnumerateRunes().GetEnumerator();
        var j = b.EnumerateRunes().GetEnumerator();
        while (true)
        {
            bool x = i.MoveNext(), y = j.MoveNext();
            // Both ended gives equal; the string that ended first is the smaller.
            if (!x || !y) return x == y ? 0 : (!x ? -1 : 1);
            int c = i.Current.Value.CompareTo(j.Current.Value);
            if (c != 0) return c;
        }
    }

    /// <summary>json.dumps(ensure_ascii=True): \" \\ \b \f \n \r \t, and every other control or
    /// non-ASCII character as \uXXXX with lowercase hex.</summary>
    internal static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20 || c > 0x7e) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>Python re-prints each number: int() and float(), with float repr spelled the way
    /// Python spells it (<c>1e+16</c>, not <c>1E+16</c>), and integer overflow costing nothing.</summary>
    private static void WriteNumber(StringBuilder sb, string raw)
    {
        // No '.', 'e' or 'E' means an integer. "-0" prints "0", and 10^30 prints exactly.
        if (raw.IndexOfAny(['.', 'e', 'E']) < 0)
        {
            var i = BigInteger.Parse(raw, CultureInfo.InvariantCulture);
            sb.Append(i.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            // "1e2" becomes 100 and prints as "100.0".
            double d = double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture);
            sb.Append(PythonFloat(d));
        }
    }

    /// <summary>repr(float) in CPython 3.11: the repr algorithm switches to scientific notation
    /// when the exponent is &lt; -4 or &gt;= 16; .NET's "R" matches in which digits are correct and not
    /// in how it punctuates.</summary>
    internal static string PythonFloat(double d)
    {
        if (double.IsNaN(d)) return "NaN";
        if (double.IsInfinity(d)) return d > 0 ? "Infinity" : "-Infinity";
        // The sign bit is checked because -0.0 == 0 is true.
        if (d == 0) return BitConverter.DoubleToInt64Bits(d) < 0 ? "-0.0" : "0.0";
        // "R" gives the shortest digits that round-trip; the rest only re-punctuates them.
        var r = d.ToString("R", CultureInfo.InvariantCulture);
        bool neg = r.StartsWith('-');
        if (neg) r = r[1..];
        int expSplit = r.IndexOfAny(['E', 'e']);
        string mant = expSplit < 0 ? r : r[..expSplit];
        int expPart = expSplit < 0 ? 0 : int.Parse(r[(expSplit + 1)..], CultureInfo.InvariantCulture);
        int dot = mant.IndexOf('.');
        string ip = dot < 0 ? mant : mant[..dot];
        string fp = dot < 0 ? "" : mant[(dot + 1)..];
        string digits = (ip + fp).TrimStart('0');
        int lead = (ip + fp).Length - (ip + fp).TrimStart('0').Length;
        // The decimal exponent of the first significant digit: "1E+16" gives 1-0+16-1 = 16, and
        // "0.0001" gives 1-4+0-1 = -4.
        int exp = ip.Length - lead + expPart - 1;
        digits = digits.TrimEnd('0');
        if (digits.Length == 0) digits = "0";
        var sb = new StringBuilder();
        if (neg) sb.Append('-');
        // The exponent has at least two digits: 1e+16 and 1e-05.
        if (exp < -4 || exp >= 16)
        {
            sb.Append(digits[0]);
            if (digits.Length > 1) sb.Append('.').Append(digits[1..]);
            sb.Append('e').Append(exp < 0 ? '-' : '+').Append(Math.Abs(exp).ToString("00", CultureInfo.InvariantCulture));
        }
        else if (exp < 0) sb.Append("0.").Append(new string('0', -exp - 1)).Append(digits);
        else if (digits.Length <= exp + 1) sb.Append(digits).Append(new string('0', exp + 1 - digits.Length)).Append(".0");
        else sb.Append(digits[..(exp + 1)]).Append('.').Append(digits[(exp + 1)..]);
        return sb.ToString();
    }
}
