/*
 * Holds app-wide constants and builds every on-disk path the app uses under a per-user data root.
 * The root comes from GetLocalAppDataRoot, the app folder is AppName beneath it, and logs,
 * settings, the database, options and the two index folders sit below that. Path properties are
 * recomputed on each read, so each read resolves the root again. EnsureDirectories creates the
 * folder tree before files are written.
 */
using Lucene.Net.Util;

namespace ixvoTra.Sync.Application;

public class ApplicationConstants
{
    public const char AclDelimiter = '|';
    public const string AppName = "ixvoTra.Sync";

    private const string LogsDirectoryName = "Logs";
    private const string LogDesktopFileName = "ixvoTra.Sync.Desktop.log";
    private const string LogServiceFileName = "ixvoTra.Sync.Service.log";
    private const string SettingsFileName = "settings";
    private const string SyncIdentityFileName = "instance";
    private const string DbFileName = "ixvotra.db";
    private const string ApplicationOptionsFileName = "options.json";

    private const string RootIndicesDirectoryName = "Indices";
    private const string FolderIndicesDirectoryName = "Folders";
    private const string MessageIndicesDirectoryName = "Messages";

    /// <summary>
    /// The two extension constants are declared further down, but being const they are compile-time
    /// values, so this array never sees them unset.
    /// </summary>
    public static readonly string[] FilesIndexExtensions =
    [
        EMLMessageExtensions,
        MSGMessageExtensions
    ];

    public static readonly string UnknownDisplayText = "<Unknown>";

    public const string DefaultMessageSubject = "(No subject)";
    public const string StorageIdName = "StorageId";
    public const string SyncMessageEventsRetentionGroup = "sync-message-events-retention";
    public const string FileSystemWatcherRecoveryJobGroup = "file-system-watcher-recovery";
    /// <summary>
    /// Milliseconds, since it is the default millisecondsTimeout of
    /// FileSystemHelper.GetAttributesWithTimeoutAsync: 10000 gives a ten-second limit.
    /// </summary>
    public const int FileExistsTimeout = 10000;
    public const LuceneVersion DefaultLuceneVersion = LuceneVersion.LUCENE_48;
    public const int LuceneWorkerProcessingInterval = 3 * 1000; // 3s
    public const int SyncMessageEventsRetentionHoursInterval = 12;
    public const int FileSystemWatcherRecoveryMinutesInterval = 5;

    public const string EMLMessageExtensions = ".eml";
    public const string MSGMessageExtensions = ".msg";
    public const string GraphThrottlingPolicyCategoryName = "GraphThrottlingPolicy";
    public const string EgnyteThrottlingPolicyCategoryName = "EgnyteThrottlingPolicy";
    public const string SharePointThrottlingPolicyCategoryName = "SharePointThrottlingPolicy";
    public const string AutodeskThrottlingPolicyCategoryName = "AutodeskThrottlingPolicy";
    public const string InstanceIdHeaderName = "X-ixvoTra-Instance-Id";

    //Directories
    public static string LocalAppDataDirectoryPath =>
        Path.Combine(GetLocalAppDataRoot(), AppName);

    /// <summary>
    /// Each path property is expression-bodied, so every access calls GetLocalAppDataRoot again,
    /// which can create directories and can throw.
    /// </summary>
    public static string LogDirectoryPath =>
        Path.Combine(LocalAppDataDirectoryPath, LogsDirectoryName);

    public static string LogDesktopFilePath =>
        Path.Combine(LogDirectoryPath, LogDesktopFileName);

    public static string LogServiceFilePath =>
        Path.Combine(LogDirectoryPath, LogServiceFileName);

    public static string SettingsFilePath =>
        Path.Combine(LocalAppDataDirectoryPath, SettingsFileName);

    public static string SyncIdentityFilePath =>
        Path.Combine(LocalAppDataDirectoryPath, SyncIdentityFileName);

    public static string DbFilePath =>
        Path.Combine(LocalAppDataDirectoryPath, DbFileName);

    public static string ApplicationOptionsFilePath =>
       Path.Combine(LocalAppDataDirectoryPath, ApplicationOptionsFileName);

    public static string FolderIndicesFolderPath =>
        Path.Combine(LocalAppDataDirectoryPath, RootIndicesDirectoryName, FolderIndicesDirectoryName);

    public static string MessageIndicesFolderPath =>
        Path.Combine(LocalAppDataDirectoryPath, RootIndicesDirectoryName, MessageIndicesDirectoryName);

    /// <summary>
    /// Tries LocalApplicationData first (created if missing). If that is empty, Windows throws,
    /// while other systems use XDG_DATA_HOME, then HOME plus .local/share. For example, with no
    /// XDG_DATA_HOME and HOME=/h, the app folder becomes /h/.local/share/ixvoTra.Sync.
    /// </summary>
    private static string GetLocalAppDataRoot()
    {
        var localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);

        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            return localAppData;
        }

        // Empty LocalApplicationData is treated as fatal on Windows, so the Unix-style fallbacks
        // below are used only elsewhere.
        if (OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException(
                "LocalApplicationData is empty on Windows, which is unexpected.");
        }

        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (!string.IsNullOrWhiteSpace(xdg))
        {
            // Creating the chosen root matches the SpecialFolderOption.Create behaviour of the
            // first branch.
            Directory.CreateDirectory(xdg);
            return xdg;
        }

        var home = Environment.GetEnvironmentVariable("HOME");
        // A blank HOME ends the search with an exception rather than a relative path.
        if (string.IsNullOrWhiteSpace(home))
        {
            throw new InvalidOperationException(
                "Cannot determine local app data directory: both LocalApplicationData and HOME are empty.");
        }

        var fallback = Path.Combine(home, ".local", "share");
        Directory.CreateDirectory(fallback);
        return fallback;
    }

    /// <summary>
    /// Directory.CreateDirectory makes missing parents and does nothing for existing folders, so
    /// repeated calls are harmless. The shared Indices folder is created implicitly by the two
    /// index paths.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(LocalAppDataDirectoryPath);
        Directory.CreateDirectory(LogDirectoryPath);
        Directory.CreateDirectory(FolderIndicesFolderPath);
        Directory.CreateDirectory(MessageIndicesFolderPath);
    }
}
