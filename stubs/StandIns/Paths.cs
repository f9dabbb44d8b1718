// Helper of the stand-ins (not a stand-in): a Windows path as the library may pass it, made a path of this machine.
namespace StandIns
{
    internal static class Paths
    {
        /// <summary>Backslashes become slashes and a drive ("C:") is dropped; a Linux path is returned as is.</summary>
        public static string ToLinux(string path)
        {
            if (path == null)
                return null;

            path = path.Replace('\\', '/');
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            {
                path = path.Substring(2);
            }
            return path;
        }
    }
}
