using System.Text;

namespace ixvoTra.Sync.Application.Helpers;

/// <summary>
/// Converts item ids between their plain (JSON) form and the Base64 form callers pass around.
/// </summary>
public static class Base64Converter
{
    public static string Encode(string plain)
    {
        if (string.IsNullOrEmpty(plain))
        {
            return string.Empty;
        }

        return Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));
    }

    /// <summary>
    /// A value that is not Base64, such as the empty item id of a file-system entry, is returned
    /// as it is.
    /// </summary>
    public static string Decode(string base64)
    {
        if (string.IsNullOrEmpty(base64))
        {
            return string.Empty;
        }

        var buffer = new byte[base64.Length];
        if (!Convert.TryFromBase64String(base64, buffer, out var written))
        {
            return base64;
        }

        return Encoding.UTF8.GetString(buffer, 0, written);
    }
}
