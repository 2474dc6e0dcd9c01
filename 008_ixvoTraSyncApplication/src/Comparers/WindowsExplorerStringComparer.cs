/*
 * Orders strings as Windows Explorer does, through shlwapi's StrCmpLogicalW, so digit runs compare
 * by value: "file2" sorts before "file10". Null sorts first; equal strings, including two nulls,
 * compare as zero.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ixvoTra.Sync.Application.Comparers;
public class WindowsExplorerStringComparer : IComparer<string>
{
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    static extern int StrCmpLogicalW(string psz1, string psz2);

    public int Compare(string x, string y)
    {
        if (x == y)
        {
            return 0;
        }

        if (x == null)
        {
            return -1;
        }

        if (y == null)
        {
            return 1;
        }

        return StrCmpLogicalW(x, y);
    }
}
