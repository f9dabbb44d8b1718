using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// File, directory, path and stream helpers.
    /// </summary>
    public static class IOUtilities
    {
        private const string _longPathPrefix = @"\\?\";
        private const string _longUncPathPrefix = @"\\?\UNC\";
        private const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
        private const int ERROR_LOCK_VIOLATION = unchecked((int)0x80070021);
        private static readonly char[] _separators = { '\\', '/' };
        // Windows' invalid file-name characters (what Path.GetInvalidFileNameChars gives on Windows): control characters and "<>|:*?\/
        private static readonly char[] _invalidFileNameChars = Enumerable.Range(0, 32).Select(i => (char)i).Concat("\"<>|:*?\\/").ToArray();
        private static readonly string[] _reservedFileNames = { "con", "prn", "aux", "nul", "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9" };

        public static bool FileExists(string path) => path != null && FileSystemEntry.FileExistsByPath(path);

        public static bool PathIsDirectory(string path) => path != null && FileSystemEntry.DirectoryExistsByPath(path);

        public static bool FileDelete(string path, bool unprotect = false, bool throwOnError = true) => FileSystemEntry.DeleteByPath(path, unprotect, throwOnError);

        /// <summary>
        /// Deletes a directory; a missing directory gives false.
        /// </summary>
        public static bool DirectoryDelete(string path, bool recursive = false, bool throwOnError = true)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            if (!Directory.Exists(path))
                return false;

            try
            {
                Directory.Delete(path, recursive);
                return true;
            }
            catch
            {
                if (throwOnError)
                    throw;

                return false;
            }
        }

        /// <summary>
        /// Creates the directory that will hold the file at <paramref name="filePath"/>.
        /// </summary>
        public static void FileCreateDirectory(string filePath, bool throwOnError = false)
        {
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath));

            var directoryPath = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(directoryPath) || Directory.Exists(directoryPath))
                return;

            try
            {
                Directory.CreateDirectory(directoryPath);
            }
            catch
            {
                if (throwOnError)
                    throw;
            }
        }

        /// <summary>
        /// Copies a file over the destination, optionally clearing the destination's read-only flag and creating its directory first.
        /// </summary>
        public static bool FileOverwrite(string sourcePath, string destPath, bool ensureWritable = false, bool ensureParentPathExists = false, bool throwOnError = true)
        {
            if (sourcePath == null)
                throw new ArgumentNullException(nameof(sourcePath));

            if (destPath == null)
                throw new ArgumentNullException(nameof(destPath));

            try
            {
                if (ensureParentPathExists)
                {
                    FileCreateDirectory(destPath, true);
                }

                if (ensureWritable)
                {
                    FileUnprotect(destPath);
                }

                File.Copy(sourcePath, destPath, true);
                return true;
            }
            catch
            {
                if (throwOnError)
                    throw;

                return false;
            }
        }

        /// <summary>
        /// Clears the read-only flag of a file or a directory, and with <paramref name="recursive"/> of everything under a directory.
        /// </summary>
        public static void FileUnprotect(string path, bool recursive = false)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            var attributes = FileSystemEntry.GetAttributesByPath(path);
            if (attributes == 0)
                return;

            if (attributes.HasFlag(FileAttributes.ReadOnly))
            {
                FileSystemEntry.SetAttributesByPath(path, attributes & ~FileAttributes.ReadOnly);
            }

            if (recursive && attributes.HasFlag(FileAttributes.Directory))
            {
                foreach (var child in Directory.EnumerateFileSystemEntries(path))
                {
                    FileUnprotect(child, true);
                }
            }
        }

        /// <summary>
        /// Runs the action again while it fails with a sharing or lock violation, at most <paramref name="maxTry"/> times,
        /// waiting <paramref name="waitTime"/> milliseconds between tries. The callback (exception, try number) can stop the retries by returning false.
        /// </summary>
        public static void WrapSharingViolations(Action action, Func<IOException, int, bool> exceptionsCallback = null, int maxTry = 10, int waitTime = 100)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            for (int i = 0; ; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException e) when (e.HResult == ERROR_SHARING_VIOLATION || e.HResult == ERROR_LOCK_VIOLATION)
                {
                    if (i >= maxTry - 1 || (exceptionsCallback != null && !exceptionsCallback(e, i)))
                        throw;

                    Thread.Sleep(waitTime);
                }
            }
        }

        /// <summary>
        /// Copies at most <paramref name="count"/> bytes and returns the number of bytes copied.
        /// </summary>
        public static long CopyTo(Stream input, Stream output, long count = long.MaxValue, int bufferSize = 81920)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            if (output == null)
                throw new ArgumentNullException(nameof(output));

            var buffer = new byte[bufferSize];
            long total = 0;
            while (total < count)
            {
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count - total));
                if (read == 0)
                    break;

                output.Write(buffer, 0, read);
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Copies at most <paramref name="count"/> bytes and returns the number of bytes copied.
        /// </summary>
        public static async Task<long> CopyToAsync(Stream input, Stream output, CancellationToken cancellationToken, long count = long.MaxValue, int bufferSize = 81920)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            if (output == null)
                throw new ArgumentNullException(nameof(output));

            var buffer = new byte[bufferSize];
            long total = 0;
            while (total < count)
            {
                int read = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count - total), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    break;

                await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Writes an embedded resource of the assembly as a file named <paramref name="name"/> in <paramref name="directoryPath"/>,
        /// unless the file exists and <paramref name="refresh"/> is false. Returns the file path, or null if the assembly has no such resource.
        /// </summary>
        public static string ExtractAssemblyResource(Assembly assembly, string directoryPath, string name, bool refresh = false)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            if (directoryPath == null)
                throw new ArgumentNullException(nameof(directoryPath));

            if (name == null)
                throw new ArgumentNullException(nameof(name));

            var path = Path.Combine(directoryPath, name);
            if (!refresh && File.Exists(path))
                return path;

            using (var stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    return null;

                FileCreateDirectory(path, true);
                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    stream.CopyTo(file);
                }
            }
            return path;
        }

        /// <summary>
        /// The full path in its long form (\\?\C:\... or \\?\UNC\server\...), without terminating separators.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            if (path.StartsWith(_longPathPrefix, StringComparison.Ordinal))
                return StripTerminatingPathSeparators(path);

            path = StripTerminatingPathSeparators(Path.GetFullPath(path));
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
                return _longUncPathPrefix + path.Substring(2);

            return _longPathPrefix + path;
        }

        /// <summary>
        /// Removes the long form prefix that <see cref="NormalizePath"/> adds.
        /// </summary>
        public static string DenormalizePath(this string path)
        {
            if (path == null)
                return null;

            if (path.StartsWith(_longUncPathPrefix, StringComparison.OrdinalIgnoreCase))
                return @"\\" + path.Substring(_longUncPathPrefix.Length);

            if (path.StartsWith(_longPathPrefix, StringComparison.Ordinal))
                return path.Substring(_longPathPrefix.Length);

            return path;
        }

        public static string StripTerminatingPathSeparators(string path) => path?.TrimEnd(_separators);

        /// <summary>
        /// Joins two path parts with one separator, without checking characters; a null or empty part gives the other.
        /// </summary>
        public static string PathCombineNoCheck(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1))
                return path2;

            if (string.IsNullOrEmpty(path2))
                return path1;

            return StripTerminatingPathSeparators(path1) + @"\" + path2.TrimStart(_separators);
        }

        /// <summary>
        /// True if <paramref name="child"/> is strictly under <paramref name="parent"/>, ignoring case; both are normalized first.
        /// </summary>
        public static bool PathIsChild(string parent, string child) => PathIsChild(parent, child, true, out _);

        /// <summary>
        /// True if <paramref name="child"/> is strictly under <paramref name="parent"/>, ignoring case, with the path relative to the parent.
        /// With <paramref name="normalize"/> false the texts are compared as given (they may be display names).
        /// </summary>
        public static bool PathIsChild(string parent, string child, bool normalize, out string relativePath)
        {
            relativePath = null;
            if (parent == null || child == null)
                return false;

            if (normalize)
            {
                parent = NormalizePath(parent);
                child = NormalizePath(child);
            }

            parent = StripTerminatingPathSeparators(parent);
            if (child.Length <= parent.Length + 1 ||
                !child.StartsWith(parent, StringComparison.OrdinalIgnoreCase) ||
                Array.IndexOf(_separators, child[parent.Length]) < 0)
                return false;

            relativePath = StripTerminatingPathSeparators(child.Substring(parent.Length + 1));
            return relativePath.Length > 0;
        }

        /// <summary>
        /// The extension, dot included, of the last path part; empty if there is none. Characters are not checked.
        /// </summary>
        public static string PathGetExtension(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            int dot = path.LastIndexOf('.');
            return dot < 0 || path.IndexOfAny(_separators, dot) >= 0 ? string.Empty : path.Substring(dot);
        }

        /// <summary>
        /// True for a name that Windows accepts as a file name: no invalid character, not a reserved device name, no terminating dot or space.
        /// </summary>
        public static bool PathIsValidFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || fileName.Length > 255)
                return false;

            if (fileName.IndexOfAny(_invalidFileNameChars) >= 0)
                return false;

            if (fileName.EndsWith(".") || fileName.EndsWith(" "))
                return false;

            return !IsReservedFileName(fileName);
        }

        /// <summary>
        /// Makes a valid file name: each invalid character is written through <paramref name="reservedCharFormat"/> (default "_"),
        /// a reserved device name through <paramref name="reservedNameFormat"/> (default "_{0}"). {0} is the character or the name.
        /// </summary>
        public static string PathToValidFileName(string fileName, string reservedNameFormat = null, string reservedCharFormat = null)
        {
            if (fileName == null)
                throw new ArgumentNullException(nameof(fileName));

            var sb = new StringBuilder(fileName.Length);
            foreach (var c in fileName)
            {
                if (Array.IndexOf(_invalidFileNameChars, c) >= 0)
                {
                    sb.AppendFormat(reservedCharFormat ?? "_", c);
                }
                else
                {
                    sb.Append(c);
                }
            }

            var name = sb.ToString();
            if (IsReservedFileName(name))
                return string.Format(reservedNameFormat ?? "_{0}", name);

            return name;
        }

        private static bool IsReservedFileName(string fileName)
        {
            int dot = fileName.IndexOf('.');
            var baseName = (dot < 0 ? fileName : fileName.Substring(0, dot)).Trim().ToLowerInvariant();
            return Array.IndexOf(_reservedFileNames, baseName) >= 0;
        }

        public static DateTime? PathGetLastWriteTime(string path) => GetInfo(path)?.LastWriteTime;

        public static DateTime? PathGetCreationTime(string path) => GetInfo(path)?.CreationTime;

        public static DateTime? PathGetLastAccessTime(string path) => GetInfo(path)?.LastAccessTime;

        public static FileAttributes? PathGetAttributes(string path) => GetInfo(path)?.Attributes;

        /// <summary>
        /// The size of a file; null for a directory or a missing path.
        /// </summary>
        public static long? PathGetSize(string path) => (GetInfo(path) as FileInfo)?.Length;

        private static FileSystemInfo GetInfo(string path)
        {
            if (path == null)
                return null;

            try
            {
                FileSystemInfo info = new FileInfo(path);
                if (info.Exists)
                    return info;

                info = new DirectoryInfo(path);
                return info.Exists ? info : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return null;
            }
        }
    }
}
