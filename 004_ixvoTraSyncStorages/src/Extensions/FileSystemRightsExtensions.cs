/*
 * Turns the rights of one Windows file-system access rule into labels, in a fixed order. Composite
 * rights must be fully present to earn their label. Whether the rule's inheritance flags include
 * ObjectInherit decides if the file-only labels Read and Read & Execute may appear.
 */
using System.Security.AccessControl;

namespace ixvoTra.Sync.Storages.Extensions;

public static class FileSystemRightsExtensions
{
    private const string FullControlDisplayName = "Full Control";
    private const string ModifyDisplayName = "Modify";
    private const string ReadAndExecuteDisplayName = "Read & Execute";
    private const string ListDirectoryDisplayName = "List Folder Contents";
    private const string ReadDisplayName = "Read";
    private const string WriteDisplayName = "Write";

    public static IReadOnlyList<string> ToDisplayNames(this FileSystemAccessRule rule)
    {
        var rights = rule.FileSystemRights;

        // A rule with no rights returns an empty list without running any of the checks.
        if (rights == 0)
        {
            return [];
        }

        var displayNames = new List<string>();
        // Each label is added at most once; the set guards the list and compares labels without
        // case.
        var addedDisplayNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddDisplayNameIf(ContainsAll(rights, FileSystemRights.FullControl), FullControlDisplayName,
            displayNames, addedDisplayNames);

        AddDisplayNameIf(ContainsAll(rights, FileSystemRights.Modify), ModifyDisplayName,
            displayNames, addedDisplayNames);

        // Example: a folder-only rule (no ObjectInherit) that holds ReadAndExecute skips this
        // label and Read, but shows List Folder Contents, so the result is just that one label.
        AddDisplayNameIf(ShouldDisplayReadAndExecute(rule), ReadAndExecuteDisplayName, displayNames,
            addedDisplayNames);

        AddDisplayNameIf(ShouldDisplayListDirectory(rule), ListDirectoryDisplayName, displayNames,
            addedDisplayNames);

        AddDisplayNameIf(ShouldDisplayRead(rule), ReadDisplayName, displayNames, addedDisplayNames);

        AddDisplayNameIf(ContainsAll(rights, FileSystemRights.Write), WriteDisplayName, displayNames,
            addedDisplayNames);

        return displayNames;
    }

    private static void AddDisplayNameIf(bool condition, string displayName,
        ICollection<string> displayNames, ISet<string> addedDisplayNames)
    {
        if (condition)
        {
            AddDisplayName(displayName, displayNames, addedDisplayNames);
        }
    }

    private static void AddDisplayName(string displayName, ICollection<string> displayNames,
        ISet<string> addedDisplayNames)
    {
        if (addedDisplayNames.Add(displayName))
        {
            displayNames.Add(displayName);
        }
    }

    private static bool ContainsAll(FileSystemRights rights, FileSystemRights expectedRights)
    {
        // Returns true only when every bit of expectedRights is set, so a composite right such as
        // Modify needs all of its parts.
        return (rights & expectedRights) == expectedRights;
    }

    private static bool ShouldDisplayReadAndExecute(FileSystemAccessRule rule)
    {
        return IsAppliedToFiles(rule) &&
               ContainsAll(rule.FileSystemRights, FileSystemRights.ReadAndExecute);
    }

    private static bool ShouldDisplayListDirectory(FileSystemAccessRule rule)
    {
        var rights = rule.FileSystemRights;

        if (!ContainsAll(rights, FileSystemRights.ListDirectory))
        {
            return false;
        }

        // List Folder Contents shows when ReadAndExecute is present, or when the rule does not
        // reach files and Read is incomplete.
        return ContainsAll(rights, FileSystemRights.ReadAndExecute) ||
               (!IsAppliedToFiles(rule) && !ContainsAll(rights, FileSystemRights.Read));
    }

    private static bool ShouldDisplayRead(FileSystemAccessRule rule)
    {
        return IsAppliedToFiles(rule) && ContainsAll(rule.FileSystemRights, FileSystemRights.Read);
    }

    /// <summary>
    /// Treats a rule as reaching files only when it is inherited by child objects.
    /// </summary>
    private static bool IsAppliedToFiles(FileSystemAccessRule rule)
    {
        return rule.InheritanceFlags.HasFlag(InheritanceFlags.ObjectInherit);
    }
}
