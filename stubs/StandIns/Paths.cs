// Windows paths as the library passes them, turned into this machine's paths (for the file system stand-ins).
namespace StandIns
{
    internal static class Paths
    {
        /// <summary>
        /// The long form prefix (\\?\) and a drive ("C:") are dropped, backslashes become slashes and
        /// terminating slashes go; a Linux path is returned as is.
        /// </summary>
        public static string ToLinux(string path)
        {
            if (path == null)
                return null;

            if (path.StartsWith(@"\\?\", System.StringComparison.Ordinal))
            {
                path = path.Substring(4);
            }
            path = path.Replace('\\', '/');
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            {
                path = path.Substring(2);
            }
            return path.Length > 1 ? path.TrimEnd('/') : path;
        }
    }
}
