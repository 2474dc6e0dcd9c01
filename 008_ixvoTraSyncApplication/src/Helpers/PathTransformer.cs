namespace ixvoTra.Sync.Application.Helpers;

/// <summary>
/// Reverses names so that a suffix search becomes a prefix search on the reversed field.
/// </summary>
public static class PathTransformer
{
    public static string Reverse(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var chars = value.ToCharArray();
        Array.Reverse(chars);

        return new string(chars);
    }
}
