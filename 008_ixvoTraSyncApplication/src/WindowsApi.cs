/*
 * Declares the kernel32 calls, constants and find-data struct that a Windows directory enumeration
 * needs: open a search with FindFirstFileEx, step with FindNextFile and release it with FindClose.
 */
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace ixvoTra.Sync.Application;

/// <summary>
/// kernel32 directory listing (FindFirstFileEx / FindNextFile / FindClose) used by the Windows
/// file-system enumerator; callable on Windows only.
/// </summary>
internal static class WindowsApi
{
    /// <summary>
    /// FindExInfoBasic and FIND_FIRST_EX_LARGE_FETCH exist from Windows 7 (6.1) on.
    /// </summary>
    public static bool SupportsAdvancedSearch => OperatingSystem.IsWindowsVersionAtLeast(6, 1);

    public const int FIND_FIRST_EX_LARGE_FETCH = 2;

    /// <summary>
    /// FindFirstFileEx returns this value, -1, on failure instead of a handle, and it must not be
    /// passed to FindNextFile or FindClose.
    /// </summary>
    public static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    public enum FINDEX_INFO_LEVELS
    {
        FindExInfoStandard = 0,
        FindExInfoBasic = 1
    }

    public enum FINDEX_SEARCH_OPS
    {
        FindExSearchNameMatch = 0
    }

    /// <summary>
    /// The sequential Unicode layout with 260- and 14-character buffers mirrors the wide
    /// WIN32_FIND_DATA, so field order and sizes must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_DATA
    {
        public FileAttributes dwFileAttributes;
        public FILETIME ftCreationTime;
        public FILETIME ftLastAccessTime;
        public FILETIME ftLastWriteTime;
        /// <summary>
        /// The size comes in two 32-bit halves: high 1 and low 5 give 4294967301 bytes.
        /// </summary>
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    /// <summary>
    /// SetLastError keeps the Win32 error for Marshal.GetLastWin32Error right after a failed call.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr FindFirstFileEx(
        string lpFileName,
        FINDEX_INFO_LEVELS fInfoLevelId,
        out WIN32_FIND_DATA lpFindFileData,
        FINDEX_SEARCH_OPS fSearchOp,
        IntPtr lpSearchFilter,
        int dwAdditionalFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool FindClose(IntPtr hFindFile);
}
