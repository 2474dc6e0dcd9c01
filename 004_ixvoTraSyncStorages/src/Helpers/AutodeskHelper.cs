using ixvoTra.Sync.Storages.Providers.Autodesk;

namespace ixvoTra.Sync.Storages.Helpers;

public static class AutodeskHelper
{
    /// <summary>
    /// Valid when either Name or DisplayName is non-empty; a null Attributes counts as having
    /// neither.
    /// </summary>
    public static bool ValidateName(AutodeskItem item)
    {
        if (string.IsNullOrEmpty(item.Attributes?.Name) && string.IsNullOrEmpty(item.Attributes?.DisplayName))
        {
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Characters stripped from folder names, including control characters and a few symbols.
    /// </summary>
    private static readonly HashSet<char> ForbiddenChars = new()
    {
        '<', '>', ':', '"', '/', '\\', '|', '?', '*',
        '`', '\n', '\r', '\t', '\0', '\u000c', '¢', '™', '$', '®'
    };

    public static string PrepareFolderName(string name)
    {
        // Throws on null, empty or whitespace input, but a name made only of forbidden characters
        // still returns an empty string.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return string.Concat(name.Where(c => !ForbiddenChars.Contains(c)));
    }
    
    /// <summary>
    /// A file name may hold a comma-separated list of tokens. Returns the longest
    /// trimmed token; equal-length ties keep the first token. Falls back to the
    /// trimmed input when no token is found.
    /// </summary>
    public static string BuildStableContainsKey(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        var source = fileName.AsSpan().Trim();
        var best = default(ReadOnlySpan<char>);
        var start = 0;

        // Runs one past the end so the last token, which has no trailing comma, is still measured.
        for (var i = 0; i <= source.Length; i++)
        {
            if (i < source.Length && source[i] != ',')
            {
                continue;
            }

            var token = source[start..i].Trim();

            // Strict greater-than keeps the first token on equal lengths, e.g. "ab, cd" yields
            // "ab".
            if (token.Length > best.Length)
            {
                best = token;
            }

            start = i + 1;
        }

        // With only commas and spaces, e.g. " , , ", no token has length, so the trimmed input ",
        // ," is returned.
        return best.Length == 0 ? source.ToString() : best.ToString();
    }
}
