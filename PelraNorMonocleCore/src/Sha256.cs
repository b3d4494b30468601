/*
 * Small helpers for hashing and deterministic text. They compute SHA-256 digests and convert
 * between bytes and lowercase hex in both directions. A canonical JSON encoder for flat string
 * maps and string lists sorts keys or values ordinally, so equal inputs give equal strings.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelraNor.Monocle.Core;

public static class Sha256
{
    public static byte[] Hash(byte[] data)
    {
        using SHA256 sha = SHA256.Create();
        return sha.ComputeHash(data);
    }

    public static string Hex(byte[] data)
    {
        StringBuilder sb = new StringBuilder(data.Length * 2);
        // Each byte becomes two lowercase hex digits, so a 32-byte digest becomes 64 characters.
        foreach (byte b in data) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    public static string HashHex(byte[] data) => Hex(Hash(data));

    public static string HashHex(string s) => HashHex(Encoding.UTF8.GetBytes(s));

    public static byte[] Unhex(string s)
    {
        // Integer division halves the length, so an odd trailing character is ignored, and a
        // non-hex pair throws FormatException; for example, "0aff" gives {0x0A, 0xFF}.
        byte[] b = new byte[s.Length / 2];
        for (int i = 0; i < b.Length; i++)
            b[i] = byte.Parse(s.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        return b;
    }
}

public static class CanonicalJSON
{
    // Ordered-key, value-list form: a string->string object encodes with keys sorted.
    public static string Encode(IDictionary<string, string> value)
    {
        List<string> keys = new List<string>(value.Keys);
        // For example, keys b=1 and a=2 encode as {"a":"2","b":"1"}; the ordinal sort keeps the
        // order independent of culture.
        keys.Sort(StringComparer.Ordinal);
        StringBuilder sb = new StringBuilder("{");
        bool first = true;
        foreach (string k in keys)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("\"").Append(Escape(k)).Append("\":\"").Append(Escape(value[k])).Append("\"");
        }
        return sb.Append("}").ToString();
    }

    public static string EncodeList(IEnumerable<string> values)
    {
        List<string> v = new List<string>(values);
        // Values are sorted instead of kept in input order, and duplicates are kept.
        v.Sort(StringComparer.Ordinal);
        StringBuilder sb = new StringBuilder("[");
        bool first = true;
        foreach (string s in v)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("\"").Append(Escape(s)).Append("\"");
        }
        return sb.Append("]").ToString();
    }

    internal static string Escape(string s)
    {
        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Only backslash, quote, newline, carriage return and tab are escaped; every other
            // character is copied as is.
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}
