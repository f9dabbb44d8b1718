// What Explorer sends for drag and drop into a folder (its drop target: the folder's drag parameters, then
// DragEnter, DragOver and Drop carrying the dragged data object's formats, or DragLeave when the folder
// takes none of the effects) and for data objects out of it (copy, a drag from the view): the folder's data
// object for items (GetDataObject), then, when the folder gives an on-demand one (its cookie), its formats,
// data, queries and data set on it (DataObjectEnumFormatEtc, DataObjectGetData, DataObjectQueryData,
// DataObjectSetData), a stream medium read by its cookie; a drag out of the view begins (BeginDragDrop)
// and ends (DidDragDrop). Clipboard format ids and names are registered as Explorer registers them (ClipboardFormats.cs).
// Explorer offers Copy only for items with SFGAO_CANCOPY, and drops onto a folder item only with SFGAO_DROPTARGET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using StandIns;

namespace Explorer
{
    public sealed partial class ExplorerClient
    {
        // IcpServerDictionaryCommand
        public const int CommandDragEnter = 9, CommandDragOver = 10, CommandDragLeave = 11, CommandDrop = 12, CommandDidDragDrop = 19, CommandGetDataObject = 28;
        public const int CommandDragDropGetParams = 29, CommandBeginDragDrop = 33, CommandDataObjectEnumFormatEtc = 35, CommandDataObjectSetData = 36;
        public const int CommandDataObjectGetData = 37, CommandDataObjectQueryData = 38;
        public const int CF_HDROP = 15, MK_LBUTTON = 1, TYMED_HGLOBAL = 1, TYMED_ISTREAM = 4;
        public const int DROPEFFECT_NONE = 0, DROPEFFECT_COPY = 1, DROPEFFECT_MOVE = 2, DROPEFFECT_LINK = 4;
        public const int SFGAO_CANCOPY = 0x1, SFGAO_DROPTARGET = 0x100;

        private static readonly Dictionary<int, string> _predefinedFormats = new Dictionary<int, string>
        {
            [1] = "CF_TEXT", [2] = "CF_BITMAP", [7] = "CF_OEMTEXT", [8] = "CF_DIB", [13] = "CF_UNICODETEXT", [15] = "CF_HDROP", [16] = "CF_LOCALE",
        };

        // the formats the shell registers as it starts, and the proxy's own (its on-demand data object's cookie)
        private static readonly int[] _registeredFormats = new[]
        {
            "Shell IDList Array", "Shell Object Offsets", "FileGroupDescriptorW", "FileContents", "FileNameW", "Preferred DropEffect",
            "Performed DropEffect", "Logical Performed DropEffect", "Paste Succeeded", "InShellDragLoop", "ValviVan.Core.Cookie",
        }.Select(ClipboardFormats.Register).ToArray();

        /// <summary>A clipboard format's name: CF_* for the predefined ones, the registered name, else the number.</summary>
        public static string FormatName(int format) => _predefinedFormats.TryGetValue(format, out var name) ? name : ClipboardFormats.Name(format) ?? format.ToString();

        public static int Format(string name) => _predefinedFormats.FirstOrDefault(kv => kv.Value == name).Key is int id && id != 0 ? id : ClipboardFormats.Register(name);

        /// <summary>
        /// Drops files (full paths) on a folder as a mouse does: DragEnter, DragOver, then Drop with the button
        /// released; the effect the folder chose for the drop, DROPEFFECT_NONE (and DragLeave) when it took none.
        /// </summary>
        public int DropFiles(string folder, IEnumerable<string> files, int allowed = DROPEFFECT_COPY | DROPEFFECT_MOVE | DROPEFFECT_LINK)
        {
            var hdrop = new Dictionary<string, object> { ["Format"] = CF_HDROP, ["Name"] = FormatName(CF_HDROP), ["Data"] = DropFilesData(files) };
            var input = new Dictionary<string, object> { ["Hwnd"] = 0L, ["KeyState"] = MK_LBUTTON, ["X"] = 10, ["Y"] = 10, ["Effect"] = allowed, ["Formats"] = new object[] { hdrop } };
            // the folder's parameters of the drag (realized streams, buffer size), when it sets them
            var parameters = DictionaryCommand(CommandDragDropGetParams, folder, new Dictionary<string, object> { ["Command"] = CommandDragEnter });
            if (HResult(parameters) == S_OK)
            {
                foreach (var parameter in Codec.Undictionary(parameters[1]))
                {
                    input[parameter.Key] = parameter.Value;
                }
            }

            var effect = DragEvent(CommandDragEnter, folder, input) & allowed;
            if (effect != DROPEFFECT_NONE)
                effect = DragEvent(CommandDragOver, folder, input) & allowed;

            if (effect == DROPEFFECT_NONE)
            {
                DictionaryCommand(CommandDragLeave, folder, new Dictionary<string, object>());
                return DROPEFFECT_NONE;
            }

            input["KeyState"] = 0;
            return DragEvent(CommandDrop, folder, input) & allowed;
        }

        // the effect the folder chose, none when it failed
        private int DragEvent(int command, string folder, Dictionary<string, object> input)
        {
            var reply = DictionaryCommand(command, folder, input);
            if (HResult(reply) < 0)
                return DROPEFFECT_NONE;

            var effect = Codec.Undictionary(reply[1]).FirstOrDefault(kv => kv.Key == "Effect").Value;
            return effect == null ? DROPEFFECT_NONE : Convert.ToInt32(effect);
        }

        // CF_HDROP: DROPFILES { pFiles = 20, pt, fNC, fWide = 1 }, then each name and a terminator, then one more
        private static byte[] DropFilesData(IEnumerable<string> files)
        {
            var data = new List<byte> { 20, 0, 0, 0 };
            data.AddRange(new byte[12]);
            data.AddRange(new byte[] { 1, 0, 0, 0 });
            foreach (var file in files)
            {
                data.AddRange(Encoding.Unicode.GetBytes(file + "\0"));
            }
            data.AddRange(new byte[2]);
            return data.ToArray();
        }

        /// <summary>
        /// A drag out of the view begins (BeginDragDrop) or has ended with an effect (DidDragDrop): the formats
        /// (id, bytes) the folder's drag and drop handler adds to the dragged data object.
        /// </summary>
        public List<(int Format, byte[] Data)> DragOut(int command, string item, int effect)
        {
            var reply = Check(DictionaryCommand(command, item, new Dictionary<string, object> { ["Hwnd"] = 0L, ["Effect"] = effect }), "DictionaryCommand " + command);
            var formats = Value(Codec.Undictionary(reply[1]), "Formats") as object[] ?? new object[0];
            return formats.Cast<List<KeyValuePair<string, object>>>().Select(f => ((int)Value(f, "Format"), (byte[])Value(f, "Data"))).ToList();
        }

        public string[] DictionaryCommand(int command, string pidl, IEnumerable<KeyValuePair<string, object>> input) => Request("DictionaryCommand", command, pidl, Codec.Dictionary(input));

        /// <summary>The folder's data object for its items (absolute pidls): the folder's reply (IpcCookie of an on-demand one; else DataObjectsFolder, DataObjects, Formats), null when the shell's own is to be used.</summary>
        public List<KeyValuePair<string, object>> GetDataObject(string folder, IEnumerable<string> items)
        {
            var input = new Dictionary<string, object> { ["Hwnd"] = 0L, ["DataObjects"] = items.Select(item => (object)Codec.Unhex(item)).ToArray() };
            var reply = DictionaryCommand(CommandGetDataObject, folder, input);
            return HResult(reply) == S_OK ? Codec.Undictionary(reply[1]) : null;
        }

        /// <summary>An on-demand data object's formats (IDataObject::EnumFormatEtc, DATADIR_GET).</summary>
        public List<(int Format, int Tymed, int Index, int Aspect)> DataObjectFormats(long cookie)
        {
            var reply = DataObjectRequest(CommandDataObjectEnumFormatEtc, cookie, new Dictionary<string, object> { ["Direction"] = 1 });
            if (reply == null)
                return new List<(int, int, int, int)>();

            return ((object[])Value(reply, "Formats")).Cast<List<KeyValuePair<string, object>>>()
                .Select(f => ((int)Value(f, "Format"), (int)Value(f, "Tymed"), (int)Value(f, "Index"), (int)Value(f, "Aspect"))).ToList();
        }

        /// <summary>IDataObject::GetData of an on-demand data object: the bytes of an HGLOBAL medium, or those read from a stream medium; null when it has none.</summary>
        public byte[] DataObjectGetData(long cookie, int format, int tymed = TYMED_HGLOBAL, int index = -1)
        {
            var reply = DataObjectRequest(CommandDataObjectGetData, cookie, new Dictionary<string, object> { ["Format"] = format, ["Tymed"] = tymed, ["Index"] = index, ["Aspect"] = 1 });
            if (reply == null)
                return null;

            return Value(reply, "Data") as byte[] ?? ReadStream((long)Value(reply, "IpcCookie"));
        }

        public bool DataObjectQueryData(long cookie, int format, int tymed = TYMED_HGLOBAL) =>
            DataObjectRequest(CommandDataObjectQueryData, cookie, new Dictionary<string, object> { ["Format"] = format, ["Tymed"] = tymed }) != null;

        /// <summary>IDataObject::SetData of an on-demand data object with an HGLOBAL medium.</summary>
        public bool DataObjectSetData(long cookie, int format, byte[] data) =>
            DataObjectRequest(CommandDataObjectSetData, cookie, new Dictionary<string, object> { ["Format"] = format, ["Tymed"] = TYMED_HGLOBAL, ["MTymed"] = TYMED_HGLOBAL, ["Data"] = data }) != null;

        // the reply's store when the data object answered S_OK, else null
        private List<KeyValuePair<string, object>> DataObjectRequest(int command, long cookie, Dictionary<string, object> input)
        {
            input["IpcCookie"] = cookie;
            var reply = DictionaryCommand(command, Codec.Null, input);
            return HResult(reply) == S_OK ? Codec.Undictionary(reply[1]) : null;
        }

        /// <summary>A stream of the server, given by its cookie, read to its end.</summary>
        public byte[] ReadStream(long cookie, int chunk = 4096)
        {
            var content = new List<byte>();
            while (true)
            {
                var reply = Check(Request("ItemStreamRead", cookie, chunk), "ItemStreamRead");
                if (reply[1] == "0")
                    return content.ToArray();

                content.AddRange(Codec.Unhex(reply[2]));
            }
        }

        /// <summary>A FileGroupDescriptorW's files: name and size of each.</summary>
        public static List<(string Name, long Size)> FileDescriptors(byte[] data)
        {
            const int size = 592, name = 72; // FILEDESCRIPTORW, its cFileName
            var files = new List<(string, long)>();
            for (var i = 0; i < BitConverter.ToInt32(data, 0); i++)
            {
                var offset = 4 + i * size;
                var text = Encoding.Unicode.GetString(data, offset + name, 520);
                files.Add((text.Substring(0, text.IndexOf('\0')), ((long)BitConverter.ToUInt32(data, offset + 64) << 32) | BitConverter.ToUInt32(data, offset + 68)));
            }
            return files;
        }

        /// <summary>The pidl of an item's parent (hex, with terminator).</summary>
        public static string Parent(string pidl)
        {
            var bytes = Codec.Unhex(pidl);
            int offset = 0, last = 0;
            while (offset + 2 <= bytes.Length && BitConverter.ToUInt16(bytes, offset) != 0)
            {
                last = offset;
                offset += BitConverter.ToUInt16(bytes, offset);
            }
            return pidl.Substring(0, 2 * last) + "0000";
        }

        private static object Value(List<KeyValuePair<string, object>> store, string key) => store.FirstOrDefault(kv => kv.Key == key).Value;
    }
}
