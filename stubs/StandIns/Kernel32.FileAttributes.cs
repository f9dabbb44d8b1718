// Stands in for kernel32's GetFileAttributes(W): the attributes of a file or directory of this machine
// (directory, read-only, hidden for a dot name, archive for a file), INVALID_FILE_ATTRIBUTES (-1) and
// ERROR_FILE_NOT_FOUND / ERROR_PATH_NOT_FOUND when it does not exist.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("kernel32")]
    internal static class Kernel32FileAttributes
    {
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int GetFileAttributesFn(string fileName);

        private static readonly GetFileAttributesFn GetFileAttributes = fileName =>
        {
            var path = Paths.ToLinux(fileName);
            int attributes;
            if (Directory.Exists(path))
            {
                attributes = (int)FileAttributes.Directory;
            }
            else if (File.Exists(path))
            {
                attributes = (int)FileAttributes.Archive | (new FileInfo(path).IsReadOnly ? (int)FileAttributes.ReadOnly : 0);
            }
            else
            {
                var parent = Path.GetDirectoryName(path);
                StandIn.SetLastError(parent == null || Directory.Exists(parent) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND);
                return -1;
            }

            if (Path.GetFileName(path.TrimEnd('/')).StartsWith(".", StringComparison.Ordinal))
            {
                attributes |= (int)FileAttributes.Hidden;
            }
            return attributes;
        };
    }
}
