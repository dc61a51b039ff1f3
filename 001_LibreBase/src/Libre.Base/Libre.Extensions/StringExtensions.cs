using System.Globalization;
using System.Text;

namespace Cytebex.Core.Extensions;

/// <summary>
/// Conversions from strings: Base64, UTF-8, hex and the numeric fields of dynamic commands
/// </summary>
public static class StringExtensions
{
    public static byte[] Base64Decode(this string value)
    {
        return Convert.FromBase64String(value);
    }

    /// <summary>
    /// Decodes URL-safe Base64 ('-' and '_', padding optional)
    /// </summary>
    public static byte[] Base64UrlSafeDecode(this string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }

    public static byte[] Utf8Encode(this string value)
    {
        return Encoding.UTF8.GetBytes(value);
    }

    /// <summary>
    /// One hex byte, with or without "0x", e.g. "0x60"
    /// </summary>
    public static byte HexStringAsByte(this string value)
    {
        return byte.Parse(StripHexPrefix(value.Trim()), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Space-separated hex bytes, e.g. "86 09 01"; repeated or trailing spaces are ignored
    /// </summary>
    public static byte[] HexStringAsByteArray(this string value)
    {
        return value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(HexStringAsByte).ToArray();
    }

    public static ushort ToUshort(this string value)
    {
        return ushort.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    public static byte ToByte(this string value)
    {
        return byte.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    public static string RemoveLineBreaks(this string value)
    {
        return value?.Replace("\r", string.Empty).Replace("\n", string.Empty);
    }

    private static string StripHexPrefix(string value)
    {
        return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value.Substring(2) : value;
    }
}
