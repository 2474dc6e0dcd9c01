/*
 * String helpers for folder names and paths. Cloud paths are treated as backslash-separated
 * segments: Normalize trims outer forward slashes and converts the rest to backslashes, and
 * CombineCloud, GetPathSegments and GetPathLength build on it. GetFileName and GetDirectoryName
 * split on '/' when the path starts with one and on '\' otherwise. CombineNoChecks and
 * ReplaceBasePath use the host's Path separators.
 */
using System.IO;
using System.Linq;

namespace ixvoTra.Sync.Shared.Helpers;

public static class PathHelper
{
    /// <summary>
    /// see: https://learn.microsoft.com/en-us/windows/win32/fileio/naming-a-file#naming-conventions
    /// </summary>
    public static string ReplaceInvalidFolderChars(string folderName, string replacement = "_")
    {
        // The platform's invalid path characters are replaced first; the fixed list below then
        // catches separators and reserved characters that the platform list may leave out.
        foreach (var item in Path.GetInvalidPathChars())
        {
            folderName = folderName.Replace(item.ToString(), replacement);
        }

        string[] invalidChars =
            ["\\", "/", ":", "*", "?", "\"", "<", ">", "|"];

        foreach (var item in invalidChars)
        {
            folderName = folderName.Replace(item, replacement);
        }

        return folderName;
    }

    public static string CombineCloud(params string[] paths)
    {
        // Example: ("/a/b/", "\c", "") normalizes to "a\b", "c" and "", drops the empty part, and
        // gives "a\b\c".
        return string.Join('\\', paths.Select(Normalize).Select(path => path.Trim('\\')).Where(path => path.Length > 0));
    }

    public static string GetFileName(string path)
    {
        // Example: "/x/y.txt" gives "y.txt"; with no separator LastIndexOf returns -1, so the
        // whole string is returned.
        return path[(path.LastIndexOf(path.StartsWith('/') ? '/' : '\\') + 1)..];
    }

    public static string GetDirectoryName(string path)
    {
        var ind = path.LastIndexOf(path.StartsWith('/') ? '/' : '\\');
        // A separator at index 0 keeps the root: "/x" gives "/", "/a/b" gives "/a", and a path
        // with no separator gives empty.
        return ind >= 0 ? path[..(ind == 0 ? 1 : ind)] : string.Empty;
    }

    public static string CombineNoChecks(string path1, string path2)
    {
        if (path2.Length == 0)
        {
            return path1;
        }

        if (path1.Length == 0)
        {
            return path2;
        }

        // No separator is added when path1 already ends in one or in the volume separator, e.g.
        // "C:" and "x" give "C:x" on Windows.
        var chr = path1[^1];
        return chr == Path.DirectorySeparatorChar || chr == Path.AltDirectorySeparatorChar
                                                  || chr == Path.VolumeSeparatorChar
            ? path1 + path2
            : $"{path1}{Path.DirectorySeparatorChar}{path2}";
    }

    public static string ReplaceBasePath(this string oldPath, string newBasePath)
    {
        var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        var oldSegments = oldPath.Split(separators, System.StringSplitOptions.RemoveEmptyEntries);
        var newBaseSegments = newBasePath.Split(separators, System.StringSplitOptions.RemoveEmptyEntries);

        // Only segment counts are compared: oldPath's first N segments are dropped, where N is the
        // base's count, and the rest are appended, e.g. "a/b/c/d" with base "x/y" gives x/y
        // followed by c and d.
        if (oldSegments.Length < newBaseSegments.Length)
        {
            throw new System.ArgumentException("The original path is shorter than the new base path");
        }

        var result = newBasePath;
        for (var i = newBaseSegments.Length; i < oldSegments.Length; i++)
        {
            result = Path.Combine(result, oldSegments[i]);
        }

        return result;
    }

    public static string[] GetPathSegments(string path)
    {
        // Empty segments are removed before trimming, so a whitespace-only segment survives as an
        // empty string and still counts in GetPathLength.
        return Normalize(path).Split(
            '\\',
            System.StringSplitOptions.RemoveEmptyEntries
        ).Select(segment => segment.Trim()).ToArray();
    }

    public static int GetPathLength(string path)
    {
        return GetPathSegments(path).Length;
    }

    private static string Normalize(string path)
    {
        return path.Trim('/').Replace('/', '\\');
    }
}
