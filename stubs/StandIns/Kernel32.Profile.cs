// Stands in for kernel32's WritePrivateProfileString: edits an initialization file (such as a
// folder's desktop.ini) in place: [section] lines and key=value lines, names matched without regard
// to case; a null value deletes the key, a null key the whole section. The file keeps its encoding
// (UTF-16 when it starts with a byte order mark, else UTF-8, this system's code page); a missing file is created when
// something is written. Also used by the folder shortcut class (Shell32.ShellLink.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIns
{
    [StandInFor("kernel32")]
    internal static class Kernel32Profile
    {
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_INVALID_PARAMETER = 87;

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate bool WriteFn(string section, string key, string value, string fileName);

        private static readonly WriteFn WritePrivateProfileString = (section, key, value, fileName) =>
        {
            // a null section flushes the cache, which the stand-in does not keep
            if (section == null)
                return fileName != null || Fail(ERROR_INVALID_PARAMETER);

            try
            {
                Write(fileName, section, key, value);
                return true;
            }
            catch (DirectoryNotFoundException) { return Fail(ERROR_PATH_NOT_FOUND); }
            catch (UnauthorizedAccessException) { return Fail(ERROR_ACCESS_DENIED); }
        };

        private static bool Fail(int error)
        {
            StandIn.SetLastError(error);
            return false;
        }

        /// <summary>Sets (or with a null value deletes) a key of a section; a null key deletes the section.</summary>
        public static void Write(string fileName, string section, string key, string value)
        {
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(fileName))))
                throw new DirectoryNotFoundException(fileName);

            var exists = File.Exists(fileName);
            if (!exists && value == null)
                return; // nothing to delete

            Encoding encoding = new UTF8Encoding(false);
            var lines = new List<string>();
            if (exists)
            {
                var bytes = File.ReadAllBytes(fileName);
                if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
                {
                    encoding = Encoding.Unicode;
                }
                using (var reader = new StreamReader(new MemoryStream(bytes), encoding, true))
                {
                    for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        lines.Add(line);
                    }
                }
            }

            // the section's header line and the line after its last entry
            var start = lines.FindIndex(l => SectionName(l) is string name && name.Equals(section, StringComparison.OrdinalIgnoreCase));
            var end = start;
            if (start >= 0)
            {
                for (var i = start + 1; i < lines.Count && SectionName(lines[i]) == null; i++)
                {
                    if (lines[i].Trim().Length > 0)
                    {
                        end = i;
                    }
                }
            }

            if (key == null)
            {
                if (start < 0)
                    return;

                var next = lines.FindIndex(start + 1, l => SectionName(l) != null);
                lines.RemoveRange(start, (next < 0 ? lines.Count : next) - start);
            }
            else
            {
                var index = start < 0 ? -1 : lines.FindIndex(start + 1, end - start, l => KeyName(l) is string name && name.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (value == null)
                {
                    if (index < 0)
                        return;

                    lines.RemoveAt(index);
                }
                else if (index >= 0)
                {
                    lines[index] = key + "=" + value;
                }
                else if (start >= 0)
                {
                    lines.Insert(end + 1, key + "=" + value);
                }
                else
                {
                    lines.Add("[" + section + "]");
                    lines.Add(key + "=" + value);
                }
            }

            File.WriteAllText(fileName, string.Concat(lines.Select(l => l + "\r\n")), encoding);
        }

        private static string SectionName(string line)
        {
            var text = line.Trim();
            return text.StartsWith("[", StringComparison.Ordinal) && text.IndexOf(']') > 0 ? text.Substring(1, text.IndexOf(']') - 1).Trim() : null;
        }

        private static string KeyName(string line)
        {
            var i = line.IndexOf('=');
            return i < 0 || line.TrimStart().StartsWith(";", StringComparison.Ordinal) ? null : line.Substring(0, i).Trim();
        }
    }
}
