// What Explorer sends to act on items: an in-place rename (IShellFolder::SetNameOf, its edit box first
// limited by the folder's IItemNameLimits: valid and invalid characters, the longest name), the file
// operation engine's calls on the folder's ITransferSource (RenameItem, RemoveItem, RecycleItem into the
// Recycle Bin, MoveItem into another folder), and a new item made by the New menu (under a free name) then selected and put in
// edit mode in the view (INewMenuClient::SelectAndEditItem). Explorer offers rename, delete and move only
// for items with SFGAO_CANRENAME, SFGAO_CANDELETE, SFGAO_CANMOVE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIns;
using ValviVan.Core;

namespace Explorer
{
    public sealed partial class ExplorerClient
    {
        // IcpServerDictionaryCommand
        public const int CommandSetNameOf = 7, CommandRemoveItem = 8, CommandRecycleItem = 13, CommandRenameItem = 14, CommandMoveItem = 15;
        public const int CommandSelectAndEditItem = 27, CommandGetValidCharacters = 30, CommandGetMaxLength = 31;
        public const int SFGAO_CANRENAME = 0x10, SFGAO_CANDELETE = 0x20, SFGAO_CANMOVE = 0x2;
        // SHGDN_INFOLDER | SHGDN_FOREDITING: the name as typed in the view's edit box
        public const int SHGDN_INFOLDER_FOREDITING = 0x1001;
        // TRANSFER_SOURCE_FLAGS
        public const int TSF_NORMAL = 0;
        // NMCSAEI_FLAGS
        public const int NMCSAEI_EDIT = 1;
        // the Recycle Bin's id under the desktop: a regitem holding CLSID_RecycleBin
        public static readonly string RecycleBin = Codec.Hex(new byte[] { 20, 0, 0x1F, 0x78 }.Concat(new Guid("645ff040-5081-101b-9f08-00aa002f954e").ToByteArray()).Concat(new byte[] { 0, 0 }).ToArray());

        /// <summary>The absolute pidl of an item's folder (hex with terminator).</summary>
        public static string ParentOf(string pidl)
        {
            var bytes = Codec.Unhex(pidl);
            int last = 0;
            for (int offset = 0; BitConverter.ToUInt16(bytes, offset) != 0; offset += BitConverter.ToUInt16(bytes, offset))
            {
                last = offset;
            }
            return Codec.Hex(bytes.Take(last).Concat(new byte[] { 0, 0 }).ToArray());
        }

        /// <summary>A dictionary command about an item: the HRESULT and, when it succeeded, the folder's reply.</summary>
        public (int HResult, Dictionary<string, object> Output) ItemCommand(int command, string pidl, IEnumerable<KeyValuePair<string, object>> input)
        {
            var reply = Request("DictionaryCommand", command, pidl, Codec.Dictionary(input));
            return (HResult(reply), reply.Length > 1 ? Codec.Undictionary(reply[1])?.ToDictionary(kv => kv.Key, kv => kv.Value) : null);
        }

        /// <summary>IShellFolder::SetNameOf from the view's edit box: the item's new absolute pidl (the folder answers its new id), else the failure.</summary>
        public (int HResult, string Pidl) SetNameOf(string pidl, string name)
        {
            var (hr, output) = ItemCommand(CommandSetNameOf, pidl, new Dictionary<string, object> { ["Hwnd"] = 0L, ["Name"] = name, ["Flags"] = SHGDN_INFOLDER_FOREDITING });
            return (hr, hr < 0 || output == null || !output.TryGetValue("Pidl", out var id) ? null : Combine(ParentOf(pidl), Codec.Hex((byte[])id)));
        }

        /// <summary>ITransferSource::RenameItem: the folder's reply (the new absolute Pidl, FileSystemPath).</summary>
        public (int HResult, Dictionary<string, object> Output) RenameItem(string pidl, string name) =>
            ItemCommand(CommandRenameItem, pidl, new Dictionary<string, object> { ["Flags"] = TSF_NORMAL, ["Name"] = name });

        /// <summary>ITransferSource::MoveItem into <paramref name="folder"/>, keeping the name when <paramref name="name"/> is null.</summary>
        public (int HResult, Dictionary<string, object> Output) MoveItem(string pidl, string folder, string name) =>
            ItemCommand(CommandMoveItem, pidl, new Dictionary<string, object> { ["Flags"] = TSF_NORMAL, ["Parent"] = Codec.Unhex(folder), ["Name"] = name ?? DisplayName(pidl, 0x8001) });

        /// <summary>ITransferSource::RemoveItem: deleted, not recycled.</summary>
        public (int HResult, Dictionary<string, object> Output) RemoveItem(string pidl) =>
            ItemCommand(CommandRemoveItem, pidl, new Dictionary<string, object> { ["Flags"] = TSF_NORMAL });

        /// <summary>ITransferSource::RecycleItem: into the Recycle Bin.</summary>
        public (int HResult, Dictionary<string, object> Output) RecycleItem(string pidl) =>
            ItemCommand(CommandRecycleItem, pidl, new Dictionary<string, object> { ["Flags"] = TSF_NORMAL, ["Parent"] = Codec.Unhex(RecycleBin) });

        /// <summary>IItemNameLimits::GetValidCharacters of a folder: null when the folder sets no limits.</summary>
        public (string Valid, string Invalid)? NameCharacters(string folder)
        {
            var (hr, output) = ItemCommand(CommandGetValidCharacters, folder, new Dictionary<string, object>());
            return hr < 0 ? null : ((string, string)?)((string)output["ValidChars"], (string)output["InvalidChars"]);
        }

        /// <summary>IItemNameLimits::GetMaxLength of a folder for a name: null when the folder sets no limit.</summary>
        public int? NameMaxLength(string folder, string name)
        {
            var (hr, output) = ItemCommand(CommandGetMaxLength, folder, new Dictionary<string, object> { ["Name"] = name });
            return hr < 0 ? null : (int?)output["MaxLength"];
        }

        /// <summary>INewMenuClient::SelectAndEditItem: the folder's view selects the new item, and with NMCSAEI_EDIT edits its name.</summary>
        public int SelectAndEditItem(string folder, string item, int flags = NMCSAEI_EDIT) =>
            ItemCommand(CommandSelectAndEditItem, folder, new Dictionary<string, object> { ["Item"] = Codec.Unhex(item), ["Flags"] = flags }).HResult;

        /// <summary>
        /// The New menu makes the empty file <paramref name="name"/> in <paramref name="folder"/>'s directory (when the name is
        /// taken, "name (2).ext" or the next free number), then hands the view the shell's id list of the file (file-system ids:
        /// the path's segments under the desktop "/") to select and edit.
        /// </summary>
        public int NewItem(string folder, string name)
        {
            Show(folder); // the New menu is the menu of the folder's view
            var directory = DisplayName(folder, 0x8000); // SHGDN_FORPARSING
            var path = Path.Combine(directory, name);
            for (var n = 2; File.Exists(path) || Directory.Exists(path); n++)
            {
                path = Path.Combine(directory, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
            }
            File.WriteAllBytes(path, new byte[0]);
            return SelectAndEditItem(folder, Codec.Hex(ShellItemIdList.FromFileSystem(null, path.TrimStart('/'), FileAttributes.Normal).Data));
        }

        /// <summary>Explorer shows the folder: the proxy makes its view of it and publishes it for the server.</summary>
        public void Show(string folder)
        {
            if (HResult(Request("view", folder)) < 0)
                throw new IOException("The proxy made no view of the folder.");
        }

        /// <summary>The items selected in the shown folder's view (absolute pidls).</summary>
        public List<string> Selection() => Request("selection").Skip(1).ToList();
    }
}
