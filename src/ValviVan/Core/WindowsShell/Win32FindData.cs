/*
 * Lists a directory's entries through FindFirstFileW and FindNextFileW, wrapping each record with
 * its full path. The enumeration is lazy: the find handle opens on the first MoveNext and stays
 * open across yields and recursive child enumerations. The finally block closes it when the loop
 * ends, throws, or the caller stops early. Failures are read with GetLastWin32Error, which is why
 * both find imports set the last error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// A file system entry found by FindFirstFile/FindNextFile.
    /// </summary>
    public sealed class Win32FindData
    {
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_NO_MORE_FILES = 18;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextFileW(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32")]
        private static extern bool FindClose(IntPtr hFindFile);

        private Win32FindData(string directoryPath, WIN32_FIND_DATA data)
        {
            Data = data;
            FullName = Path.Combine(directoryPath, data.cFileName);
        }

        public WIN32_FIND_DATA Data { get; }

        public string FullName { get; }

        public bool IsDirectory => Data.fileAttributes.HasFlag(FileAttributes.Directory);

        public override string ToString() => FullName;

        /// <summary>
        /// Enumerates the entries of a directory ("." and ".." excluded). With Recursive, the
        /// entries of subdirectories follow; with DepthFirst as well, they come before their
        /// directory.
        /// </summary>
        public static IEnumerable<Win32FindData> EnumerateFileSystemEntries(string directoryPath, Win32FindDataEnumerateOptions options = Win32FindDataEnumerateOptions.None, bool throwOnError = true)
        {
            // Because this is an iterator, this check runs on the first MoveNext rather than at
            // the call.
            if (directoryPath == null)
                throw new ArgumentNullException(nameof(directoryPath));

            var handle = FindFirstFileW(Path.Combine(directoryPath, "*"), out var data);
            // A handle of -1 means failure. ERROR_FILE_NOT_FOUND ends the sequence with no entries
            // even when throwOnError is set.
            if (handle == new IntPtr(-1))
            {
                var error = Marshal.GetLastWin32Error();
                if (throwOnError && error != ERROR_FILE_NOT_FOUND)
                    throw new Win32Exception(error);

                yield break;
            }

            try
            {
                do
                {
                    // Inside a do-while, continue jumps to the FindNextFileW condition, so
                    // skipping an entry still advances the search.
                    if (data.cFileName == "." || data.cFileName == "..")
                        continue;

                    var entry = new Win32FindData(directoryPath, data);
                    var recurse = entry.IsDirectory && options.HasFlag(Win32FindDataEnumerateOptions.Recursive);
                    var depthFirst = options.HasFlag(Win32FindDataEnumerateOptions.DepthFirst);
                    // Without DepthFirst an entry comes before its children, and with it, after
                    // them. For folder A holding f, the orders are A, A\f versus A\f, A.
                    // DepthFirst without Recursive changes nothing, because recurse is false then.
                    if (!recurse || !depthFirst)
                        yield return entry;

                    if (recurse)
                    {
                        foreach (var child in EnumerateFileSystemEntries(entry.FullName, options, throwOnError))
                        {
                            yield return child;
                        }

                        if (depthFirst)
                            yield return entry;
                    }
                }
                while (FindNextFileW(handle, out data));

                // The loop stops when FindNextFileW fails. ERROR_NO_MORE_FILES is the normal end,
                // and any other code throws when throwOnError is set.
                var lastError = Marshal.GetLastWin32Error();
                if (throwOnError && lastError != ERROR_NO_MORE_FILES)
                    throw new Win32Exception(lastError);
            }
            finally
            {
                FindClose(handle);
            }
        }
    }
}
