// What Explorer sends for an item's properties (its property store: frozen at init, read by index, values
// read, checked for writing, set and committed), a folder's columns (keys, default states, default sort and
// display columns, a custom column's details, the view's columns handed to the folder to manage) and an
// item's icon and thumbnail locations (IExtractIcon, IExtractImage); properties applied to an item (read,
// then written, as a file operation's ApplyPropertiesToItem does).
// A property key is written "{fmtid} pid", a value type:value (Codec.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIns;

namespace Explorer
{
    public sealed partial class ExplorerClient
    {
        // IcpServerCommand
        public const int CommandPropertyStoreCommit = 4, CommandPropertyStoreGetCount = 5, CommandGetDefaultColumn = 11;
        // IcpServerDictionaryCommand
        public const int CommandManageColumns = 24, CommandGetCustomColumnDetailsOf = 26, CommandApplyPropertiesToItemGet = 41, CommandApplyPropertiesToItemSet = 42;
        // ManageColumnsEventType.ViewCreated; CM_STATE_VISIBLE
        public const int ManageColumnsViewCreated = 1, CM_STATE_VISIBLE = 1;
        // GILIN
        public const int GIL_FORSHELL = 0x2;
        // IEIFLAG
        public const int IEIFLAG_ASPECT = 0x4;

        /// <summary>The item's property store frozen for a new cookie (release it with the Dispose command).</summary>
        public long OpenPropertyStore(string pidl)
        {
            var cookie = NewCookie();
            Check(Request("Command", cookie, CommandPropertyStoreInit, pidl, 0), "PropertyStoreInit");
            return cookie;
        }

        /// <summary>The keys of a property store, as IPropertyStore::GetCount and GetAt read them.</summary>
        public List<string> PropertyKeys(long cookie, string pidl)
        {
            var count = Codec.Int(Check(Request("Command", cookie, CommandPropertyStoreGetCount, Codec.Null, 0), "PropertyStoreGetCount")[1]);
            var keys = new List<string>();
            for (var index = 0; index < count; index++)
            {
                var key = Check(Request("ItemGetProperty", cookie, pidl, index), "ItemGetProperty");
                keys.Add(key[1] + " " + key[2]);
            }
            return keys;
        }

        /// <summary>A property's value (type:value), from the store of <paramref name="cookie"/>, else the item's.</summary>
        public string PropertyValue(string pidl, string key, long cookie = 0) => Check(Request("ItemGetPropertyValue", cookie, pidl, key), "ItemGetPropertyValue")[1];

        public bool IsPropertyWritable(string pidl, string key, long cookie = 0) => Check(Request("ItemIsPropertyWritable", cookie, pidl, key), "ItemIsPropertyWritable")[1] == "1";

        /// <summary>Sets a property as Explorer's property store does: open, check it is writable, set, commit, release.</summary>
        public void SetProperty(string pidl, string key, string value)
        {
            var cookie = OpenPropertyStore(pidl);
            try
            {
                if (!IsPropertyWritable(pidl, key, cookie))
                    throw new IOException("The property " + key + " is read-only.");

                Check(Request("ItemSetPropertyValue", cookie, pidl, key, value), "ItemSetPropertyValue");
                Check(Request("Command", cookie, CommandPropertyStoreCommit, Codec.Null, 0), "PropertyStoreCommit");
            }
            finally
            {
                Request("Command", cookie, CommandDispose, Codec.Null, 0);
            }
        }

        /// <summary>A folder's columns: each one's property key and default SHCOLSTATE, asked by index until one fails.</summary>
        public List<(string Key, int State)> Columns(string folder)
        {
            var columns = new List<(string, int)>();
            for (var index = 0; ; index++)
            {
                var key = Request("FolderGetColumn", folder, index);
                if (HResult(key) < 0)
                    return columns;

                var state = Check(Request("FolderGetDefaultColumnState", folder, index), "FolderGetDefaultColumnState");
                columns.Add((key[1] + " " + key[2], (int)Codec.Int(state[1])));
            }
        }

        /// <summary>The folder's default sort and display columns (IShellFolder2::GetDefaultColumn), null when it has none.</summary>
        public (int Sort, int Display)? DefaultColumn(string folder)
        {
            var reply = Request("Command", 0, CommandGetDefaultColumn, folder, 0);
            if (HResult(reply) < 0)
                return null;

            var value = Codec.Int(reply[1]);
            return ((int)(value >> 32), (int)value);
        }

        /// <summary>IExtractIcon::GetIconLocation: the icon's file, index and GIL_* out flags; null when the item has none (S_FALSE).</summary>
        public (string Path, int Index, int Flags)? IconLocation(string pidl, int flags = GIL_FORSHELL)
        {
            var reply = Check(Request("IconGetLocation", pidl, flags), "IconGetLocation");
            return HResult(reply) == S_FALSE ? null : ((string, int, int)?)(Codec.Unstr(reply[1]), (int)Codec.Int(reply[2]), (int)Codec.Int(reply[3]));
        }

        /// <summary>IExtractImage::GetLocation for a square thumbnail: the image's file, IEIFLAG_* out flags and priority.</summary>
        public (string Path, int Flags, int Priority) ImageLocation(string pidl, int size, int flags = IEIFLAG_ASPECT)
        {
            var reply = Check(Request("ImageGetLocation", pidl, size, size, 32, flags), "ImageGetLocation");
            return (Codec.Unstr(reply[2]), (int)Codec.Int(reply[1]), (int)Codec.Int(reply[3]));
        }

        /// <summary>The details of a column the property system doesn't describe: Name, Flags (PROPDESC_VIEW_FLAGS), DefaultWidth.</summary>
        public List<KeyValuePair<string, object>> CustomColumnDetails(string folder, string key) =>
            StoreRequest(CommandGetCustomColumnDetailsOf, folder, new Dictionary<string, object> { ["Key"] = key });

        /// <summary>
        /// A new view of the folder hands its columns (Key, State) to the folder: the columns the folder changed
        /// (and Reset when the view is to take exactly those), empty when it changed none.
        /// </summary>
        public List<KeyValuePair<string, object>> ManageColumns(string folder, IEnumerable<(string Key, int State)> columns)
        {
            var list = new List<object>();
            foreach (var (key, state) in columns)
            {
                list.Add(new Dictionary<string, object> { ["Key"] = key, ["State"] = state });
            }
            var reply = Request("DictionaryCommand", CommandManageColumns, folder, Codec.Dictionary(new Dictionary<string, object> { ["Type"] = ManageColumnsViewCreated, ["Columns"] = list.ToArray() }));
            // a failure (E_NOTIMPL when no handler changed anything) leaves the view's columns as they are
            return HResult(reply) == S_OK ? Codec.Undictionary(reply[1]) : new List<KeyValuePair<string, object>>();
        }

        /// <summary>Properties applied to an item (a file operation's ApplyPropertiesToItem), first read: the current values of the keys ("{fmtid} pid").</summary>
        public List<KeyValuePair<string, object>> ApplyPropertiesGet(string pidl, IEnumerable<string> keys) =>
            StoreRequest(CommandApplyPropertiesToItemGet, pidl, keys.ToDictionary(key => key, key => (object)null));

        /// <summary>Then set: the folder's reply (the item's new id list as Pidl when it changed, FileSystemPath).</summary>
        public List<KeyValuePair<string, object>> ApplyPropertiesSet(string pidl, IDictionary<string, object> values) =>
            StoreRequest(CommandApplyPropertiesToItemSet, pidl, values);

        private List<KeyValuePair<string, object>> StoreRequest(int command, string pidl, IEnumerable<KeyValuePair<string, object>> input) =>
            Codec.Undictionary(Check(Request("DictionaryCommand", command, pidl, Codec.Dictionary(input)), "DictionaryCommand " + command)[1]);

        private static string[] Check(string[] reply, string request) => HResult(reply) < 0 ? throw new IOException(request + " failed: " + reply[0]) : reply;
    }
}
