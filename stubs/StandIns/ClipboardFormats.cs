// The registered clipboard formats of the user32 stand-in (User32.Clipboard.cs), shared with the Explorer
// stand-in (stubs/Explorer links this file), which registers the formats it sends as Explorer does. On
// Windows a name's id is an atom of the session, the same in every process; here it is derived from the
// name (0xC000-0xFFFF, case-insensitive; the next free id when two names meet), so the server's and
// Explorer's processes agree on it.
using System;
using System.Collections.Generic;

namespace StandIns
{
    internal static class ClipboardFormats
    {
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();

        /// <summary>RegisterClipboardFormat: the format id of a name, 0 for none.</summary>
        public static int Register(string name)
        {
            if (string.IsNullOrEmpty(name))
                return 0;

            var hash = 2166136261; // FNV-1a
            foreach (var c in name.ToUpperInvariant())
            {
                hash = unchecked((hash ^ c) * 16777619);
            }

            lock (_names)
            {
                for (var id = 0xC000 + (int)(hash % 0x4000); ; id = id == 0xFFFF ? 0xC000 : id + 1)
                {
                    if (!_names.TryGetValue(id, out var taken))
                    {
                        _names.Add(id, name);
                        return id;
                    }

                    if (string.Equals(taken, name, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            }
        }

        /// <summary>GetClipboardFormatName: the name a registered format was first given, null for another id.</summary>
        public static string Name(int id)
        {
            lock (_names)
            {
                return _names.TryGetValue(id, out var name) ? name : null;
            }
        }
    }
}
