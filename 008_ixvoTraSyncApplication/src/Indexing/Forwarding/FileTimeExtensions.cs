using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace ixvoTra.Sync.Application.Indexing.Forwarding;

public static class FileTimeExtensions
{
    /// <summary>
    /// Local-time ticks of a Win32 file time, the same form as File.GetCreationTime(..).Ticks that
    /// the watcher stores.
    /// </summary>
    public static long ToLong(this FILETIME fileTime)
    {
        return DateTime.FromFileTime(((long)fileTime.dwHighDateTime << 32) | (uint)fileTime.dwLowDateTime).Ticks;
    }
}
