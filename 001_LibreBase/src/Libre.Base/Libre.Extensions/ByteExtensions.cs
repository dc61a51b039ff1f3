using System.Globalization;
using System.Text;

namespace Cytebex.Core.Extensions;

/// <summary>
/// Conversions from bytes: hex text (lower case, no "0x" unless asked), Base64 and UTF-8
/// </summary>
public static class ByteExtensions
{
    public static string AsHexString(this byte[] value, string separator = "")
    {
        return string.Join(separator, value.Select(b => b.AsHexString()));
    }

    public static string AsHexString(this byte value, bool withPrefix = false)
    {
        return (withPrefix ? "0x" : string.Empty) + value.ToString("x2", CultureInfo.InvariantCulture);
    }

    public static string AsHexString(this ushort value)
    {
        return value.ToString("x4", CultureInfo.InvariantCulture);
    }

    public static string Base64Encode(this byte[] value)
    {
        return Convert.ToBase64String(value);
    }

    /// <summary>
    /// URL-safe Base64: '-' and '_' for '+' and '/', no padding
    /// </summary>
    public static string Base64UrlSafeEncode(this byte[] value)
    {
        return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string Utf8Decode(this byte[] value)
    {
        return Encoding.UTF8.GetString(value);
    }
}
