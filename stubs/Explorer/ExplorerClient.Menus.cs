// What Explorer sends for a context menu (the proxy's IContextMenu over the default folder menu, whose
// callback messages become requests): whether the folder keeps the default items, the flags it changes,
// the merges (plain, then top and bottom, which attach to the plain one's cookie) into the default items
// Explorer built from the selection's attributes, each added item's verb and help text, a verb mapped to a
// command id and a command invoked; and the view's menu bar merged and unmerged (MergeMenu, UnmergeMenu), and
// a folder's command chosen in it meanwhile (the view callback's SFVM_INVOKECOMMAND: InvokeCommand with the
// merge's cookie and the command's id).
// The selection goes as the proxy packs it (each absolute pidl after its Int32 size, then 0) under a
// selection cookie, which later requests send alone and the Dispose command releases.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIns;

namespace Explorer
{
    public sealed partial class ExplorerClient
    {
        // IcpServerDictionaryCommand
        public const int CommandMergeContextMenu = 1, CommandMergeMenu = 2, CommandUnmergeMenu = 3, CommandGetVerb = 4, CommandInvokeCommand = 5,
            CommandMapCommandName = 6, CommandModifyContextMenuFlags = 22, CommandQueryContextMenu = 23;
        // DFM_MESSAGE
        public const int DFM_MERGECONTEXTMENU = 1, DFM_MERGECONTEXTMENU_TOP = 25, DFM_MERGECONTEXTMENU_BOTTOM = 26;
        // GCS (GetCommandString)
        public const int GCS_VERBW = 4, GCS_HELPTEXTW = 5, GCS_VALIDATEW = 6;
        // CMF: an item's menu in a view that can rename
        public const int CMF_NORMAL = 0, CMF_CANRENAME = 0x10, CMF_ITEMMENU = 0x80;
        // MFT, MFS
        public const int MFT_SEPARATOR = 0x800, MFS_GRAYED = 0x3, MFS_CHECKED = 0x8, MFS_HILITE = 0x80, MFS_DEFAULT = 0x1000;
        public const int CMIC_MASK_UNICODE = 0x4000;
        // The menu ids (HMENU command ids) the proxy gives to ids of a context menu (Explorer's default items 1..LastId,
        // the folder's after them) and of the folder's view menus (FCIDM_SHVIEWFIRST up; the bar's own ids are its FCIDM_MENU_*).
        public const int ContextMenuIdBase = 0x7000, ViewMenuIdBase = 0;

        // The default folder menu's items: text, verb, the SFGAO every selected item must have, DFM_CMD (0: a separator)
        private static readonly (string Text, string Verb, int Attribute, int Command)[] _itemCommands =
        {
            ("Cu&t", "cut", 0x2, -2), ("&Copy", "copy", 0x1, -3), (null, null, 0, 0), ("Create &shortcut", "link", 0x4, -4),
            ("&Delete", "delete", 0x20, -1), ("Rena&me", "rename", 0x10, -13), (null, null, 0, 0), ("P&roperties", "properties", 0x40, -5),
        };

        private static readonly (string Text, string Verb, int Attribute, int Command)[] _backgroundCommands =
        {
            ("&Paste", "paste", 0x100, -7), ("Paste &shortcut", "pastelink", 0x100, -10), (null, null, 0, 0), ("P&roperties", "properties", 0, -5),
        };

        // The window's menu bar (FCIDM_MENU_FILE, _EDIT, _VIEW, _HELP), each with one command
        private static readonly (string Text, int MenuId, string Command)[] _menuBar =
        {
            ("&File", 0xA000, "&Close"), ("&Edit", 0xA040, "Select &all"), ("&View", 0xA080, "&Refresh"), ("&Help", 0xA100, "&About Windows"),
        };

        public sealed class MenuEntry
        {
            public int Id, MenuId, State, Type;
            /// <summary>The DFM_CMD of a default item, 0 for the folder's.</summary>
            public int Command;
            public string Text, Verb, Help, NewMenuPath;
            public bool FromFolder, SendTo;
            public List<MenuEntry> Items = new List<MenuEntry>();

            public IEnumerable<MenuEntry> All => new[] { this }.Concat(Items.SelectMany(i => i.All));
        }

        public sealed class ContextMenu
        {
            /// <summary>The request's pidl: the first selected item, else the folder (its background menu).</summary>
            public string Pidl, Folder;
            public long SelectionCookie, Cookie;
            public int Flags;
            public bool DefaultItems;
            public List<MenuEntry> Items = new List<MenuEntry>();

            public IEnumerable<MenuEntry> All => Items.SelectMany(i => i.All);
        }

        /// <summary>
        /// The context menu of <paramref name="selection"/> (absolute pidls of one folder's items), or of the
        /// folder's background when it is empty: the menu Explorer shows. Close it with <see cref="Close"/>.
        /// </summary>
        public ContextMenu OpenContextMenu(string folder, IList<string> selection)
        {
            var menu = new ContextMenu { Folder = folder, Pidl = selection.Count > 0 ? selection[0] : folder, SelectionCookie = NewCookie() };
            var packed = new List<byte>();
            foreach (var pidl in selection.Select(Codec.Unhex))
            {
                packed.AddRange(BitConverter.GetBytes(pidl.Length));
                packed.AddRange(pidl);
            }
            packed.AddRange(BitConverter.GetBytes(0));
            var input = Selection(menu);
            if (selection.Count > 0)
            {
                input["DataObjects"] = packed.ToArray();
            }

            // S_OK: the folder turns the default items off
            menu.DefaultItems = HResult(Request("DictionaryCommand", CommandQueryContextMenu, menu.Pidl, Codec.Dictionary(input))) != S_OK;

            menu.Flags = selection.Count > 0 ? CMF_CANRENAME | CMF_ITEMMENU : CMF_NORMAL;
            var flags = StoreReply(CommandModifyContextMenuFlags, menu.Pidl, new Dictionary<string, object>(Selection(menu)) { ["Flags"] = menu.Flags });
            if (flags.TryGetValue("Flags", out var changed))
            {
                menu.Flags = Convert.ToInt32(changed);
            }

            if (menu.DefaultItems)
            {
                var attributes = selection.Count > 0 ? selection.Aggregate(-1, (all, pidl) => all & Attributes(pidl)) : Attributes(folder);
                var id = 1;
                foreach (var (text, verb, attribute, command) in selection.Count > 0 ? _itemCommands : _backgroundCommands)
                {
                    if (command != 0 && ((attributes & attribute) != attribute || (verb == "rename" && (menu.Flags & CMF_CANRENAME) == 0)))
                        continue;

                    // no separator first, last or after another
                    if (command == 0 && (menu.Items.Count == 0 || menu.Items[menu.Items.Count - 1].Command == 0))
                        continue;

                    menu.Items.Add(command == 0 ? new MenuEntry { Id = -1, Type = MFT_SEPARATOR } : new MenuEntry { Id = id, MenuId = ContextMenuIdBase + id, Text = text, Verb = verb, Command = command });
                    if (command != 0)
                    {
                        id++;
                    }
                }
                if (menu.Items.Count > 0 && menu.Items[menu.Items.Count - 1].Command == 0)
                {
                    menu.Items.RemoveAt(menu.Items.Count - 1);
                }
            }

            foreach (var message in new[] { DFM_MERGECONTEXTMENU, DFM_MERGECONTEXTMENU_TOP, DFM_MERGECONTEXTMENU_BOTTOM })
            {
                var merge = new Dictionary<string, object>(Selection(menu))
                {
                    ["Message"] = message,
                    ["Flags"] = menu.Flags,
                    ["LastId"] = menu.All.Select(e => e.Id).DefaultIfEmpty(0).Max(),
                    ["Items"] = Store(menu.Items),
                };
                if (menu.Cookie != 0)
                {
                    merge["IpcCookie"] = menu.Cookie;
                }

                var reply = Request("DictionaryCommand", CommandMergeContextMenu, menu.Pidl, Codec.Dictionary(merge));
                if (HResult(reply) != S_OK)
                    continue;

                var merged = Codec.Undictionary(reply[1]).ToDictionary(kv => kv.Key, kv => kv.Value);
                if (merged.TryGetValue("IpcCookie", out var cookie))
                {
                    menu.Cookie = Convert.ToInt64(cookie);
                }
                Apply(menu.Items, merged, message, ContextMenuIdBase);
            }

            // what Explorer shows of the folder's items: their verb and help text (GetCommandString)
            foreach (var entry in menu.All.Where(e => e.FromFolder && e.Id > 0))
            {
                entry.Verb = Verb(menu, entry.Id, GCS_VERBW, "Verb");
                entry.Help = Verb(menu, entry.Id, GCS_HELPTEXTW, "Help");
            }
            return menu;
        }

        /// <summary>GetCommandString of a command id: the reply's value, null when the folder has none.</summary>
        public string Verb(ContextMenu menu, int id, int type, string key)
        {
            var reply = StoreReply(CommandGetVerb, menu.Pidl, new Dictionary<string, object>(Selection(menu)) { ["Type"] = type, ["Id"] = id, ["IpcCookie"] = menu.Cookie });
            return reply.TryGetValue(key, out var value) ? (string)value : null;
        }

        /// <summary>
        /// Invokes a command by id or verb as IContextMenu::InvokeCommand does: a verb the folder maps to an id
        /// (MapCommandName), else the verb of one of the menu's items; a default item goes as its DFM_CMD.
        /// The folder's HRESULT (a failure of a default command leaves it to Explorer's own handler).
        /// </summary>
        public int Invoke(ContextMenu menu, string idOrVerb)
        {
            var input = new Dictionary<string, object>(Selection(menu)) { ["Mask"] = CMIC_MASK_UNICODE, ["IpcCookie"] = menu.Cookie };
            MenuEntry entry;
            if (int.TryParse(idOrVerb, out var id))
            {
                entry = menu.All.FirstOrDefault(e => e.Id == id && e.Id > 0) ?? throw new IOException("The menu has no command " + id + ".");
            }
            else
            {
                input["Verb"] = idOrVerb;
                var mapped = StoreReply(CommandMapCommandName, menu.Pidl, new Dictionary<string, object> { ["Folder"] = Codec.Unhex(menu.Folder), ["Verb"] = idOrVerb, ["Id"] = -1 });
                entry = mapped.TryGetValue("Id", out var mappedId)
                    ? menu.All.FirstOrDefault(e => e.Id == Convert.ToInt32(mappedId)) ?? new MenuEntry { Id = Convert.ToInt32(mappedId), FromFolder = true }
                    : menu.All.FirstOrDefault(e => e.Id > 0 && string.Equals(e.Verb, idOrVerb, StringComparison.OrdinalIgnoreCase))
                      ?? throw new IOException("The menu has no verb '" + idOrVerb + "'.");
            }

            input["Id"] = entry.FromFolder ? entry.Id : entry.Command;
            return HResult(Request("DictionaryCommand", CommandInvokeCommand, menu.Pidl, Codec.Dictionary(input)));
        }

        /// <summary>Releases the menu's selection (the proxy's Dispose of its cookie).</summary>
        public void Close(ContextMenu menu) => Request("Command", menu.SelectionCookie, CommandDispose, Codec.Null, 0);

        /// <summary>
        /// The folder's view menus merged into the window's menu bar, then unmerged as the view goes: the bar
        /// with the folder's items, and what the unmerge removed or changed (RemoveIds, ChangedStates).
        /// <paramref name="whileMerged"/> is given the bar and the merge's cookie before the unmerge.
        /// </summary>
        public (List<MenuEntry> Merged, Dictionary<string, object> Unmerged) MergeViewMenu(string folder, Action<List<MenuEntry>, long> whileMerged = null)
        {
            var bar = new List<MenuEntry>();
            foreach (var (text, menuId, command) in _menuBar)
            {
                var popup = new MenuEntry { Id = menuId, MenuId = menuId, Text = text };
                popup.Items.Add(new MenuEntry { Id = menuId + 1, MenuId = menuId + 1, Text = command });
                bar.Add(popup);
            }

            var input = new Dictionary<string, object> { ["Folder"] = Codec.Unhex(folder), ["Items"] = Store(bar) };
            var merged = StoreReply(CommandMergeMenu, folder, input);
            Apply(bar, merged, 0, ViewMenuIdBase);
            input["Items"] = Store(bar);
            input["IpcCookie"] = merged.TryGetValue("IpcCookie", out var cookie) ? cookie : 0L;
            Dictionary<string, object> unmerged;
            try
            {
                whileMerged?.Invoke(bar, Convert.ToInt64(input["IpcCookie"]));
            }
            finally
            {
                unmerged = StoreReply(CommandUnmergeMenu, folder, input); // the menu bar goes back, whatever happened while merged
            }
            return (bar, unmerged);
        }

        /// <summary>A command of the bar (its menu id) chosen while the folder's view menus are merged under <paramref name="cookie"/>: the folder's HRESULT.</summary>
        public int ChooseViewMenu(string folder, long cookie, int menuId) =>
            HResult(Request("DictionaryCommand", CommandInvokeCommand, folder, Codec.Dictionary(new Dictionary<string, object>
            {
                ["Folder"] = Codec.Unhex(folder), ["IpcCookie"] = cookie, ["Id"] = menuId - ViewMenuIdBase, ["Mask"] = CMIC_MASK_UNICODE,
            })));

        private static Dictionary<string, object> Selection(ContextMenu menu) =>
            new Dictionary<string, object> { ["Folder"] = Codec.Unhex(menu.Folder), ["DataObjects$Cookie"] = menu.SelectionCookie };

        private Dictionary<string, object> StoreReply(int command, string pidl, Dictionary<string, object> input)
        {
            var reply = Request("DictionaryCommand", command, pidl, Codec.Dictionary(input));
            return HResult(reply) == S_OK ? Codec.Undictionary(reply[1]).ToDictionary(kv => kv.Key, kv => kv.Value) : new Dictionary<string, object>();
        }

        private static object[] Store(IEnumerable<MenuEntry> entries) => entries.Select(e =>
        {
            var item = new Dictionary<string, object> { ["Id"] = e.Id, ["MenuId"] = e.MenuId };
            if (e.Text != null) item["Text"] = e.Text;
            if (e.Verb != null) item["Verb"] = e.Verb;
            if (e.State != 0) item["State"] = e.State;
            if (e.Type != 0) item["Type"] = e.Type;
            if (e.Items.Count > 0) item["Items"] = Store(e.Items);
            return (object)item;
        }).ToArray();

        private static List<MenuEntry> Entries(object items) => ((object[])items ?? new object[0]).Select(value =>
        {
            var item = ((List<KeyValuePair<string, object>>)value).ToDictionary(kv => kv.Key, kv => kv.Value);
            object get(string key) => item.TryGetValue(key, out var v) ? v : null;
            return new MenuEntry
            {
                Id = Convert.ToInt32(get("Id") ?? 0),
                Text = (string)get("Text"),
                Verb = (string)get("Verb"),
                State = Convert.ToInt32(get("State") ?? 0),
                Type = Convert.ToInt32(get("Type") ?? 0),
                MenuId = Convert.ToInt32(get("Before") ?? -1), // where it goes, until inserted
                NewMenuPath = (string)(get("NewMenuPlaceholderPath") ?? get("TopNewMenuPlaceholderPath")),
                SendTo = get("SendTo") is bool sendTo && sendTo,
                FromFolder = true,
                Items = Entries(get("Items")),
            };
        }).ToList();

        // A merge's reply applied to the menu: removed ids and changed states (by menu id), then the folder's
        // items (given their menu ids): top ones first, bottom ones last, others before the item whose menu id is their Before, else last.
        private static void Apply(List<MenuEntry> items, Dictionary<string, object> reply, int message, int idBase)
        {
            var all = items.SelectMany(i => i.All).ToList();
            if (reply.TryGetValue("RemoveIds", out var removed))
            {
                foreach (var menuId in ((Array)removed).Cast<object>().Select(Convert.ToInt32))
                {
                    Remove(items, menuId);
                }
            }
            if (reply.TryGetValue("ChangedStates", out var states))
            {
                foreach (var state in ((object[])states).Cast<List<KeyValuePair<string, object>>>().Select(s => s.ToDictionary(kv => kv.Key, kv => kv.Value)))
                {
                    foreach (var entry in all.Where(e => e.MenuId == Convert.ToInt32(state["Id"])))
                    {
                        entry.State = Convert.ToInt32(state["State"]);
                    }
                }
            }

            var top = 0;
            foreach (var entry in Entries(reply.TryGetValue("Items", out var addedItems) ? addedItems : null))
            {
                var before = entry.MenuId;
                foreach (var added in entry.All)
                {
                    added.MenuId = added.Id > 0 ? idBase + added.Id : 0;
                }
                var index = message == DFM_MERGECONTEXTMENU_TOP ? top++ : items.FindIndex(e => e.MenuId == before && before > 0);
                items.Insert(index < 0 ? items.Count : index, entry);
            }
        }

        private static void Remove(List<MenuEntry> items, int menuId)
        {
            items.RemoveAll(e => e.MenuId == menuId);
            foreach (var entry in items)
            {
                Remove(entry.Items, menuId);
            }
        }
    }
}
