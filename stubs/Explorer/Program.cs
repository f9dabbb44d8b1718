// Stands in for Explorer: connects to the proxy stand-in of a running folder server (127.0.0.1, port
// $VALVIVAN_PROXY_PORT, else 48621, or --port N) and takes typed commands the way a person browses. Each
// command sends what Explorer would send (ExplorerClient.cs) and prints what came back.
//   mono Explorer.exe [--port N]       then: help
// Adding a command: a method void Name(string argument) below, and a line in _commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using StandIns;

namespace Explorer
{
    public static class Program
    {
        private static readonly Dictionary<string, (Action<ExplorerClient, string> Run, string Help)> _commands = new Dictionary<string, (Action<ExplorerClient, string>, string)>
        {
            ["ls"] = (Ls, "ls [PATH]      list a folder: each child's name and attributes"),
            ["name"] = (Name, "name PATH      the item's name in each SHGDN form"),
            ["attrs"] = (Attrs, "attrs PATH     the item's attributes (SFGAO)"),
            ["cat"] = (Cat, "cat PATH       the item's content"),
            ["props"] = (Props, "props PATH     the item's properties and their values"),
            ["get"] = (Get, "get PATH KEY   a property's value; KEY is {fmtid} pid"),
            ["set"] = (Set, "set PATH KEY VALUE  sets a property; VALUE is type:value (str:Hello, i4:5, ...)"),
            ["cols"] = (Cols, "cols [PATH]    a folder's columns (default states, sort and display) and its items' values"),
            ["coldetails"] = (ColDetails, "coldetails PATH KEY  a custom column's details in the folder PATH (/ for the root)"),
            ["managecols"] = (ManageCols, "managecols [PATH]  a new view hands its visible columns to the folder: what the folder changed"),
            ["apply"] = (Apply, "apply PATH KEY VALUE  applies a property value to the item (read, then set)"),
            ["icon"] = (Icon, "icon PATH      the item's icon location"),
            ["thumb"] = (Thumb, "thumb PATH [SIZE]  the item's thumbnail location (SIZE pixels, default 96)"),
            ["infobar"] = (InfoBar, "infobar [PATH]           the folder's information bar and its menu"),
            ["infobar-choose"] = (InfoBarChoose, "infobar-choose ID [PATH] choose the information bar's menu item ID"),
            ["settings"] = (Settings, "settings [PATH]          the folder's view settings, as its view is created"),
            ["dialog"] = (Dialog, "dialog EVENT [PATH]      a file dialog's event in the folder (FileOk, FolderChange, Overwrite, OnClosed...)"),
            ["status"] = (Status, "status ID[,ID...] [PATH] the folder view's command status (OLECMDID, standard group)"),
            ["exec"] = (Exec, "exec ID [PATH]           run the folder view's command (OLECMDID, standard group)"),
            ["uri"] = (Uri, "uri [PATH]               the URI of a folder, or of a selected item"),
            ["refresh"] = (Refresh, "refresh [PATH]           refresh the folder's view (F5)"),
            ["help"] = ((c, a) => Help(), "help                     this list"),
            ["quit"] = ((c, a) => { }, "quit                     leave"),
            ["menu"] = (Menu, "menu PATH...   the context menu of items of one folder (PATH/ : the folder's background): ids, texts, verbs, states, submenus"),
            ["invoke"] = (Invoke, "invoke PATH... ID|VERB  invokes a command of that context menu"),
            ["viewmenu"] = (ViewMenu, "viewmenu [PATH]  the folder's view menus merged into the window's menu bar, then unmerged"),
            ["viewmenu-choose"] = (ViewMenuChoose, "viewmenu-choose ID [PATH]  chooses the folder's command ID in the merged menu bar (its view is told: InvokeCommand)"),
            ["drop"] = (Drop, "drop FILE... FOLDER  drops local files on a folder (/ for the root): the effect the folder chose"),
            ["copyout"] = (CopyOut, "copyout PATH   the item's data object: its formats and the files' contents it gives"),
            ["rename"] = (Rename, "rename PATH NEWNAME  renames the item (the file operation engine's RenameItem)"),
            ["setname"] = (SetName, "setname PATH NEWNAME  renames the item in place (the view's edit box: name limits, then SetNameOf)"),
            ["delete"] = (Delete, "delete PATH    deletes the item (RemoveItem: not into the Recycle Bin)"),
            ["recycle"] = (Recycle, "recycle PATH   moves the item into the Recycle Bin (RecycleItem)"),
            ["move"] = (Move, "move PATH FOLDER [NEWNAME]  moves the item into the folder FOLDER (/ for the root)"),
            ["chars"] = (Chars, "chars [PATH]   the characters a name may and may not hold in the folder PATH"),
            ["maxlen"] = (MaxLen, "maxlen PATH    the longest name the item may have in its folder"),
            ["newitem"] = (NewItem, "newitem FOLDER NAME  the New menu makes a file NAME in FOLDER (NAME (2)... if taken); its view selects it to edit its name"),
            ["help"] = ((c, a) => Help(), "help           this list"),
            ["quit"] = ((c, a) => { }, "quit           leave"),
        };

        public static int Main(string[] args)
        {
            var port = int.TryParse(Environment.GetEnvironmentVariable("VALVIVAN_PROXY_PORT"), out var p) ? p : 48621;
            if (args.Length == 2 && args[0] == "--port")
            {
                port = int.Parse(args[1]);
            }

            ExplorerClient client;
            try
            {
                client = new ExplorerClient(port);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot reach a folder server on 127.0.0.1:" + port + ": " + ex.Message);
                return 1;
            }

            using (client)
            {
                Console.WriteLine("Connected to '" + client.Info["DisplayName"] + "' " + client.Info["FolderId"] + ". Type help.");
                while (true)
                {
                    Console.Write("> ");
                    var line = Console.ReadLine();
                    if (line == null)
                        return 0;

                    line = line.Trim();
                    var space = line.IndexOf(' ');
                    var name = space < 0 ? line : line.Substring(0, space);
                    var argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                    if (name.Length == 0)
                        continue;

                    if (name == "quit")
                        return 0;

                    if (!_commands.TryGetValue(name, out var command))
                    {
                        Console.WriteLine("Unknown command '" + name + "'. Type help.");
                        continue;
                    }

                    try
                    {
                        command.Run(client, argument);
                    }
                    catch (Exception ex) when (ex is IOException || ex is FormatException)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    foreach (var notification in client.Notifications)
                    {
                        Console.WriteLine("(proxy: " + notification + ")");
                    }
                    client.Notifications.Clear();
                }
            }
        }

        private static void Help()
        {
            foreach (var command in _commands.Values)
            {
                Console.WriteLine("  " + command.Help);
            }
        }

        private static void Ls(ExplorerClient client, string path)
        {
            foreach (var child in client.List(client.Parse(path)))
            {
                var attributes = client.Attributes(child);
                Console.WriteLine((((attributes & SFGAO_FOLDER) != 0) ? "[dir] " : "      ") + client.DisplayName(child) + "  (" + Attributes(attributes) + ")");
            }
        }

        // the first word of the argument, and the path after it
        private static (string Word, string Path) Split(string argument)
        {
            var space = argument.IndexOf(' ');
            return space < 0 ? (argument, string.Empty) : (argument.Substring(0, space), argument.Substring(space + 1).Trim());
        }

        private static void Print(string command, int hr, Dictionary<string, object> output)
        {
            Console.WriteLine(command + " " + Codec.Hr(hr));
            foreach (var kv in output ?? new Dictionary<string, object>())
            {
                Console.WriteLine("  " + kv.Key + " = " + Codec.Value(kv.Value));
            }
        }

        // Explorer asks the folder for its bar as it shows the view, and for the bar's menu when it is clicked
        private static void InfoBar(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            var hr = client.DictionaryCommand(ExplorerClient.GetInfoBar, pidl, null, out var bar);
            if (hr != ExplorerClient.S_OK)
            {
                Console.WriteLine("(no information bar: " + Codec.Hr(hr) + ")");
                return;
            }

            Console.WriteLine("[" + bar["Guid"] + "] " + bar["Message"]);
            hr = client.DictionaryCommand(ExplorerClient.GetInfoBarMenu, pidl, bar, out var menu);
            if (hr == ExplorerClient.S_OK)
            {
                foreach (var item in ((object[])menu["Items"]).Cast<List<KeyValuePair<string, object>>>().Select(i => i.ToDictionary(kv => kv.Key, kv => kv.Value)))
                {
                    Console.WriteLine("  " + (item.TryGetValue("Id", out var id) ? id : "-") + "  " + (item.TryGetValue("Text", out var text) ? text : "----"));
                }
            }
        }

        private static void InfoBarChoose(ExplorerClient client, string argument)
        {
            var (id, path) = Split(argument);
            var pidl = client.Parse(path);
            var hr = client.DictionaryCommand(ExplorerClient.GetInfoBar, pidl, null, out var bar);
            if (hr != ExplorerClient.S_OK)
            {
                Console.WriteLine("(no information bar: " + Codec.Hr(hr) + ")");
                return;
            }

            // The menu choice goes out with a window handle of 0, where Explorer passes its
            // information bar's window, so a folder handler that works with that window gets none
            // here.
            bar["Hwnd"] = 0L;
            bar["Id"] = int.Parse(id);
            Print("HandleInfoBarMenu", client.DictionaryCommand(ExplorerClient.HandleInfoBarMenu, pidl, bar, out var output), output);
        }

        // GFSET_VIEWCREATED, then GFSET_GETEMPTYTEXT
        private static void Settings(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            foreach (var type in new[] { 1, 2 })
            {
                // Both requests carry a window handle of 0, as no view window is ever created
                // here; Explorer makes these calls while creating its real view window.
                Print("GetFolderSettings " + (type == 1 ? "ViewCreated" : "GetEmptyText"), client.DictionaryCommand(ExplorerClient.GetFolderSettings, pidl, new Dictionary<string, object> { ["Type"] = type, ["Hwnd"] = 0L }, out var output), output);
            }
        }

        private static readonly string[] _dialogEvents =
        {
            null, "FileOk", "FolderChanging", "FolderChange", "SelectionChange", "ShareViolation", "TypeChange", "Overwrite", "OnButtonOk",
            "OnButtonCancel", "OnClosed", "OnOpened",
        };

        // an open dialog (FOS_FILEMUSTEXIST | FOS_PATHMUSTEXIST | FOS_FORCEFILESYSTEM) in the folder, its first item selected
        private static void Dialog(ExplorerClient client, string argument)
        {
            var (name, path) = Split(argument);
            var type = Array.FindIndex(_dialogEvents, e => string.Equals(e, name, StringComparison.OrdinalIgnoreCase));
            if (type <= 0)
            {
                Console.WriteLine("Unknown file dialog event '" + name + "'.");
                return;
            }

            var folder = client.Parse(path);
            Print("GetFileDialogProperties", client.DictionaryCommand(ExplorerClient.GetFileDialogProperties, folder, new Dictionary<string, object> { ["Type"] = type }, out var properties), properties);
            // The event input is fixed whatever the command names: window handle 0, no view flags,
            // the three options above, file type index 1, and the folder's first listed item as
            // file name, items and current selection. A real open dialog takes these from its
            // application and from what the user picked. In an empty folder no name or selection
            // is sent at all.
            var input = new Dictionary<string, object>
            {
                ["Type"] = type, ["Hwnd"] = 0L, ["lParam"] = 0L, ["ViewFlags"] = 0, ["Options"] = 0x1000 | 0x800 | 0x40, ["FileTypeIndex"] = 1,
                ["Folder"] = ExplorerClient.IdList(folder),
            };
            var first = client.List(folder).FirstOrDefault();
            if (first != null)
            {
                input["FileName"] = client.DisplayName(first);
                input["Items"] = new object[] { ExplorerClient.IdList(first) };
                input["CurrentSelection"] = ExplorerClient.IdList(first);
            }
            Print("FileDialogEvent " + _dialogEvents[type], client.DictionaryCommand(ExplorerClient.FileDialogEvent, folder, input, out var output), output);
        }

        private static void Status(ExplorerClient client, string argument)
        {
            var (ids, path) = Split(argument);
            var input = new Dictionary<string, object> { ["CommandGroup"] = Guid.Empty, ["CommandTextType"] = 1 }; // OLECMDTEXTF_NAME
            var i = 0;
            foreach (var id in ids.Split(','))
            {
                input["CommandId" + i++] = int.Parse(id);
            }
            Print("QueryStatus", client.DictionaryCommand(ExplorerClient.QueryStatus, client.Parse(path), input, out var output), output);
        }

        private static void Exec(ExplorerClient client, string argument)
        {
            var (id, path) = Split(argument);
            var input = new Dictionary<string, object>
            {
                ["CommandGroup"] = Guid.Empty, ["CommandId"] = int.Parse(id), ["CommandOptions"] = 0, // OLECMDEXECOPT_DODEFAULT
                ["CallerProcessId"] = System.Diagnostics.Process.GetCurrentProcess().Id, ["PrincipalName"] = Environment.UserDomainName + "\\" + Environment.UserName,
            };
            Print("Exec", client.DictionaryCommand(ExplorerClient.Exec, client.Parse(path), input, out var output), output);
        }

        // a folder's own URI, or an item's: asked of its folder with the item selected
        private static void Uri(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            var input = new Dictionary<string, object>();
            var folder = pidl;
            if ((client.Attributes(pidl) & SFGAO_FOLDER) == 0)
            {
                var slash = path.TrimEnd('/', '\\').LastIndexOfAny(new[] { '/', '\\' });
                folder = client.Parse(slash < 0 ? string.Empty : path.Substring(0, slash));
                input["DataObjects"] = new object[] { ExplorerClient.IdList(pidl) };
            }
            Print("GetUri", client.DictionaryCommand(ExplorerClient.GetUri, folder, input, out var output), output);
        }

        private static void Refresh(ExplorerClient client, string path) =>
            Print("Refresh", client.DictionaryCommand(ExplorerClient.Refresh, client.Parse(path), null, out var output), output);

        private static readonly (int Flags, string Name)[] _names =
        {
            (0x0000, "SHGDN_NORMAL"), (0x0001, "SHGDN_INFOLDER"), (0x1000, "SHGDN_FOREDITING"), (0x4000, "SHGDN_FORADDRESSBAR"),
            (0x8000, "SHGDN_FORPARSING"), (0x8001, "SHGDN_INFOLDER|SHGDN_FORPARSING"), (0xC000, "SHGDN_FORPARSING|SHGDN_FORADDRESSBAR"),
            (0x1001, "SHGDN_INFOLDER|SHGDN_FOREDITING"),
        };

        private static void Name(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            foreach (var (flags, name) in _names)
            {
                Console.WriteLine(name.PadRight(38) + (client.DisplayName(pidl, flags) ?? "(failed)"));
            }
        }

        private const int SFGAO_FOLDER = 0x20000000;

        private static readonly (int Flag, string Name)[] _attributes =
        {
            (0x1, "CANCOPY"), (0x2, "CANMOVE"), (0x4, "CANLINK"), (0x8, "STORAGE"), (0x10, "CANRENAME"), (0x20, "CANDELETE"),
            (0x40, "HASPROPSHEET"), (0x100, "DROPTARGET"), (0x1000, "SYSTEM"), (0x2000, "ENCRYPTED"), (0x4000, "ISSLOW"),
            (0x8000, "GHOSTED"), (0x10000, "LINK"), (0x20000, "SHARE"), (0x40000, "READONLY"), (0x80000, "HIDDEN"),
            (0x100000, "NONENUMERATED"), (0x200000, "NEWCONTENT"), (0x400000, "STREAM"), (0x800000, "STORAGEANCESTOR"),
            (0x1000000, "VALIDATE"), (0x2000000, "REMOVABLE"), (0x4000000, "COMPRESSED"), (0x8000000, "BROWSABLE"),
            (0x10000000, "FILESYSANCESTOR"), (0x20000000, "FOLDER"), (0x40000000, "FILESYSTEM"), (unchecked((int)0x80000000), "HASSUBFOLDER"),
        };

        private static string Attributes(int attributes) => "0x" + attributes.ToString("X8") + " " + string.Join("|", _attributes.Where(a => (attributes & a.Flag) != 0).Select(a => a.Name));

        private static void Attrs(ExplorerClient client, string path) => Console.WriteLine(Attributes(client.Attributes(client.Parse(path))));

        private static void Cat(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            var content = client.Read(pidl);
            Console.WriteLine("(" + client.Stat.Name + ": " + client.Stat.Size + " bytes)");
            Console.WriteLine(Encoding.UTF8.GetString(content));
        }

        // Explorer's property store of an item: a store frozen for a cookie, its keys by index, their values
        private static void Props(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            var cookie = client.OpenPropertyStore(pidl);
            try
            {
                foreach (var key in client.PropertyKeys(cookie, pidl))
                {
                    Console.WriteLine(key.PadRight(44) + " " + Show(client.PropertyValue(pidl, key, cookie)));
                }
            }
            finally
            {
                client.Request("Command", cookie, ExplorerClient.CommandDispose, Codec.Null, 0);
            }
        }

        // "PATH {fmtid} pid [REST]": the path, the key and what follows
        private static (string Path, string Key, string Value) PathAndKey(string argument)
        {
            var parts = argument.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                throw new IOException("Expected PATH {fmtid} pid.");

            return (parts[0], parts[1] + " " + parts[2], parts.Length > 3 ? parts[3] : null);
        }

        private static void Get(ExplorerClient client, string argument)
        {
            var (path, key, _) = PathAndKey(argument);
            Console.WriteLine(Show(client.PropertyValue(client.Parse(path), key)));
        }

        private static void Set(ExplorerClient client, string argument)
        {
            var (path, key, value) = PathAndKey(argument);
            var pidl = client.Parse(path);
            client.SetProperty(pidl, key, Codec.Value(Codec.Unvalue(value ?? throw new IOException("Expected a value."))));
            Console.WriteLine(Show(client.PropertyValue(pidl, key)));
        }

        // a value token type:value with its value decoded
        private static string Show(string token)
        {
            var colon = token.IndexOf(':');
            return token.Substring(0, colon + 1) + Codec.Unstr(token.Substring(colon + 1));
        }

        private const int SHCOLSTATE_ONBYDEFAULT = 0x10;

        // the details view: the folder's columns, then each item's value in each column
        private static void Cols(ExplorerClient client, string path)
        {
            var folder = client.Parse(path);
            var columns = client.Columns(folder);
            var defaults = client.DefaultColumn(folder);
            for (var index = 0; index < columns.Count; index++)
            {
                var marks = ((columns[index].State & SHCOLSTATE_ONBYDEFAULT) != 0 ? " on" : "") + (defaults?.Sort == index ? " sort" : "") + (defaults?.Display == index ? " display" : "");
                Console.WriteLine(index + " " + columns[index].Key.PadRight(44) + " 0x" + columns[index].State.ToString("X") + marks);
            }
            foreach (var child in client.List(folder))
            {
                Console.WriteLine(string.Join(" | ", columns.Select(column => Show(client.PropertyValue(child, column.Key)))));
            }
        }

        private static void Print(IEnumerable<KeyValuePair<string, object>> store)
        {
            foreach (var entry in store)
            {
                Console.WriteLine("  " + entry.Key + " = " + Show(Codec.Value(entry.Value)));
            }
        }

        private static void ColDetails(ExplorerClient client, string argument)
        {
            var (path, key, _) = PathAndKey(argument);
            Print(client.CustomColumnDetails(client.Parse(path), key));
        }

        private static void ManageCols(ExplorerClient client, string path)
        {
            var folder = client.Parse(path);
            var visible = client.Columns(folder).Where(c => (c.State & SHCOLSTATE_ONBYDEFAULT) != 0).Select(c => (c.Key, ExplorerClient.CM_STATE_VISIBLE));
            var changed = client.ManageColumns(folder, visible);
            if (changed.Count == 0)
            {
                Console.WriteLine("(the folder changed no column)");
            }
            Print(changed);
        }

        private static void Apply(ExplorerClient client, string argument)
        {
            var (path, key, value) = PathAndKey(argument);
            var pidl = client.Parse(path);
            Console.WriteLine("before:");
            Print(client.ApplyPropertiesGet(pidl, new[] { key }));
            Console.WriteLine("after:");
            Print(client.ApplyPropertiesSet(pidl, new Dictionary<string, object> { [key] = Codec.Unvalue(value ?? throw new IOException("Expected a value.")) }));
        }

        private static void Drop(ExplorerClient client, string argument)
        {
            var parts = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                throw new IOException("Expected FILE... FOLDER.");

            // on the root: into its view; on a folder item of the view
            var folder = parts.Last().Trim('/').Length == 0 ? client.Parse(parts.Last()) : Allowed(client, parts.Last(), ExplorerClient.SFGAO_DROPTARGET, "drop");
            var effect = client.DropFiles(folder, parts.Take(parts.Length - 1).Select(Path.GetFullPath).ToArray());
            Console.WriteLine("effect: " + (effect == ExplorerClient.DROPEFFECT_NONE ? "none (refused)" : string.Join("|", new[] { "copy", "move", "link" }.Where((name, bit) => (effect & (1 << bit)) != 0))));
        }

        // what a paste of the item reads from the folder's data object
        private static void CopyOut(ExplorerClient client, string path)
        {
            var item = Allowed(client, path, ExplorerClient.SFGAO_CANCOPY, "Copy");
            var reply = client.GetDataObject(ExplorerClient.Parent(item), new[] { item });
            var cookie = reply?.FirstOrDefault(kv => kv.Key == "IpcCookie").Value;
            if (cookie == null)
            {
                // the shell's own data object over the item: its id list, its content through the item's stream
                Console.WriteLine("(the shell's data object)\n  Shell IDList Array");
                foreach (var format in (reply?.FirstOrDefault(kv => kv.Key == "Formats").Value as object[] ?? new object[0]).Cast<List<KeyValuePair<string, object>>>())
                {
                    Console.WriteLine("  " + ExplorerClient.FormatName((int)format.First(kv => kv.Key == "Format").Value) + " (folder's)");
                }
                Print(client.DisplayName(item), client.Read(item));
                return;
            }

            foreach (var (format, tymed, index, _) in client.DataObjectFormats((long)cookie))
            {
                Console.WriteLine("  " + ExplorerClient.FormatName(format) + " " + (tymed == ExplorerClient.TYMED_ISTREAM ? "ISTREAM" : "HGLOBAL") + (index >= 0 ? " #" + index : ""));
            }
            var descriptors = client.DataObjectGetData((long)cookie, ExplorerClient.Format("FileGroupDescriptorW"));
            if (descriptors == null)
            {
                Console.WriteLine("(no file descriptors)");
                return;
            }

            var files = ExplorerClient.FileDescriptors(descriptors);
            for (var index = 0; index < files.Count; index++)
            {
                Print(files[index].Name + ", " + files[index].Size + " bytes", client.DataObjectGetData((long)cookie, ExplorerClient.Format("FileContents"), ExplorerClient.TYMED_ISTREAM, index));
            }
        }

        private static void Print(string name, byte[] content)
        {
            Console.WriteLine(name + ": (" + (content?.Length ?? 0) + " bytes)");
            Console.WriteLine(content == null ? "(none)" : Encoding.UTF8.GetString(content));
        }

        private static void Icon(ExplorerClient client, string path)
        {
            var icon = client.IconLocation(client.Parse(path));
            Console.WriteLine(icon == null ? "(none: the default icon of its type)" : icon.Value.Path + "," + icon.Value.Index + " GILOUT 0x" + icon.Value.Flags.ToString("X"));
        }

        // "A B [C]": two or three words
        private static string[] Words(string argument, int count)
        {
            var words = argument.Split(new[] { ' ' }, count, StringSplitOptions.RemoveEmptyEntries);
            return words.Length >= 2 ? words : throw new IOException("Expected two words, not '" + argument + "'.");
        }

        // Explorer offers an operation only for items whose attributes allow it
        private static string Allowed(ExplorerClient client, string path, int attribute, string operation)
        {
            var pidl = client.Parse(path);
            return (client.Attributes(pidl, attribute) & attribute) != 0 ? pidl : throw new IOException("Explorer offers no " + operation + " for '" + path + "'.");
        }

        private static void Done(ExplorerClient client, (int HResult, Dictionary<string, object> Output) reply)
        {
            if (reply.HResult < 0)
            {
                Console.WriteLine("failed: 0x" + reply.HResult.ToString("X8"));
                return;
            }
            if (reply.Output != null && reply.Output.TryGetValue("Pidl", out var pidl))
            {
                Console.WriteLine("now: " + client.DisplayName(Codec.Hex((byte[])pidl), SHGDN_FORPARSING));
            }
            if (reply.Output != null && reply.Output.TryGetValue("FileSystemPath", out var path))
            {
                Console.WriteLine("was: " + path);
            }
        }

        private const int SHGDN_FORPARSING = 0x8000;

        private static void Rename(ExplorerClient client, string argument)
        {
            var words = Words(argument, 2);
            Done(client, client.RenameItem(Allowed(client, words[0], ExplorerClient.SFGAO_CANRENAME, "Rename"), words[1]));
        }

        private static void SetName(ExplorerClient client, string argument)
        {
            var words = Words(argument, 2);
            var pidl = Allowed(client, words[0], ExplorerClient.SFGAO_CANRENAME, "Rename");
            var folder = ExplorerClient.ParentOf(pidl);
            var characters = client.NameCharacters(folder);
            var max = client.NameMaxLength(folder, client.DisplayName(pidl, ExplorerClient.SHGDN_INFOLDER_FOREDITING));
            if (characters?.Invalid != null && words[1].IndexOfAny(characters.Value.Invalid.ToCharArray()) >= 0 || max < words[1].Length)
            {
                Console.WriteLine("The edit box refuses '" + words[1] + "' (the folder's name limits).");
                return;
            }
            var (hr, renamed) = client.SetNameOf(pidl, words[1]);
            Console.WriteLine(hr < 0 ? "failed: 0x" + hr.ToString("X8") : "now: " + client.DisplayName(renamed, SHGDN_FORPARSING));
        }

        private static void Delete(ExplorerClient client, string path) => Done(client, client.RemoveItem(Allowed(client, path, ExplorerClient.SFGAO_CANDELETE, "Delete")));

        private static void Recycle(ExplorerClient client, string path) => Done(client, client.RecycleItem(Allowed(client, path, ExplorerClient.SFGAO_CANDELETE, "Delete")));

        private static void Move(ExplorerClient client, string argument)
        {
            var words = Words(argument, 3);
            Done(client, client.MoveItem(Allowed(client, words[0], ExplorerClient.SFGAO_CANMOVE, "Move"), client.Parse(words[1]), words.Length > 2 ? words[2] : null));
        }

        private static void Chars(ExplorerClient client, string path)
        {
            var characters = client.NameCharacters(client.Parse(path));
            Console.WriteLine(characters == null ? "(no limits: any character)" : "valid: " + (characters.Value.Valid ?? "(any)") + "  invalid: " + characters.Value.Invalid);
        }

        private static void MaxLen(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            var max = client.NameMaxLength(ExplorerClient.ParentOf(pidl), client.DisplayName(pidl, ExplorerClient.SHGDN_INFOLDER_FOREDITING));
            Console.WriteLine(max == null ? "(no limit)" : max.ToString());
        }

        private static void NewItem(ExplorerClient client, string argument)
        {
            var words = Words(argument, 2);
            var hr = client.NewItem(client.Parse(words[0]), words[1]);
            Console.WriteLine("made a file; SelectAndEditItem 0x" + hr.ToString("X8"));
            // the view selects the item in a while, as a person sees it
            var selection = client.Selection();
            // Explorer's view selects the new item itself. Here the view's selection is polled
            // instead, up to 60 times 100 ms apart (about six seconds), and reported as nothing if
            // it is still empty after that.
            for (var i = 0; i < 60 && selection.Count == 0; i++)
            {
                System.Threading.Thread.Sleep(100);
                selection = client.Selection();
            }
            Console.WriteLine("selected in the view: " + (selection.Count == 0 ? "(nothing)" : string.Join(", ", selection.Select(pidl => client.DisplayName(pidl)))));
        }

        private static void Thumb(ExplorerClient client, string argument)
        {
            var parts = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The thumbnail is asked for at 96 pixels unless a second word gives another size,
            // whereas Explorer asks at the size its current view shows.
            var image = client.ImageLocation(client.Parse(parts.Length > 0 ? parts[0] : null), parts.Length > 1 ? int.Parse(parts[1]) : 96);
            Console.WriteLine(image.Path + " IEIFLAG 0x" + image.Flags.ToString("X") + " priority " + image.Priority);
        }

        // "a b sub/" : the folder of the paths and the selected items' pidls (none for a folder's background, PATH/)
        private static ExplorerClient.ContextMenu OpenMenu(ExplorerClient client, IEnumerable<string> paths)
        {
            var list = paths.ToList();
            if (list.Count == 0)
                throw new IOException("Expected PATH.");

            string Parent(string path) => path.Contains('/') ? path.Substring(0, path.LastIndexOf('/')) : string.Empty;
            var folders = list.Select(Parent).Distinct().ToList();
            if (folders.Count > 1)
                throw new IOException("The items are not in one folder.");

            var background = list.Count == 1 && list[0].EndsWith("/", StringComparison.Ordinal);
            var folder = client.Parse(folders[0]);
            return client.OpenContextMenu(folder, background ? new string[0] : list.Select(client.Parse).ToArray());
        }

        private static readonly (int Flag, string Name)[] _states =
        {
            (ExplorerClient.MFS_GRAYED, "grayed"), (ExplorerClient.MFS_CHECKED, "checked"), (ExplorerClient.MFS_HILITE, "hilite"), (ExplorerClient.MFS_DEFAULT, "default"),
        };

        private static void PrintMenu(IEnumerable<ExplorerClient.MenuEntry> entries, int indent)
        {
            foreach (var entry in entries)
            {
                var line = new string(' ', 2 * indent) + (entry.FromFolder ? "* " : "  ");
                if ((entry.Type & ExplorerClient.MFT_SEPARATOR) != 0)
                {
                    line += "     ----";
                }
                else if (entry.SendTo)
                {
                    line += "     Send to >";
                }
                else
                {
                    line += entry.Id.ToString().PadLeft(5) + "  " + (entry.Text ?? "").Replace("&", "") + (entry.Verb != null ? "  [" + entry.Verb + "]" : "")
                        + string.Concat(_states.Where(s => (entry.State & s.Flag) == s.Flag).Select(s => "  " + s.Name))
                        + (entry.NewMenuPath != null ? "  New > templates of " + entry.NewMenuPath : "") + (entry.Help != null ? "  \"" + entry.Help + "\"" : "");
                }
                Console.WriteLine(line);
                PrintMenu(entry.Items, indent + 1);
            }
        }

        private static void Menu(ExplorerClient client, string argument)
        {
            var menu = OpenMenu(client, argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            try
            {
                Console.WriteLine("(flags CMF 0x" + menu.Flags.ToString("X") + (menu.DefaultItems ? "" : ", the folder turned the default items off") + "; * the folder's items)");
                PrintMenu(menu.Items, 0);
            }
            finally
            {
                client.Close(menu);
            }
        }

        private static void Invoke(ExplorerClient client, string argument)
        {
            var parts = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                throw new IOException("Expected PATH... ID|VERB.");

            var menu = OpenMenu(client, parts.Take(parts.Length - 1));
            try
            {
                var hr = client.Invoke(menu, parts[parts.Length - 1]);
                // On any result but S_OK this only prints the code and runs no handler of its own,
                // unlike Explorer, which then handles the command itself.
                Console.WriteLine(hr == ExplorerClient.S_OK ? "invoked" : "0x" + hr.ToString("X8") + " (not handled by the folder: Explorer's own handler would run)");
            }
            finally
            {
                client.Close(menu);
            }
        }

        private static void ViewMenu(ExplorerClient client, string path)
        {
            var (merged, unmerged) = client.MergeViewMenu(client.Parse(path));
            Console.WriteLine("merged (* the folder's items):");
            PrintMenu(merged, 0);
            Console.WriteLine("unmerged:" + (unmerged.Count == 0 ? " (the folder removed or changed nothing)" : ""));
            Print(unmerged);
        }

        private static void ViewMenuChoose(ExplorerClient client, string argument)
        {
            var (id, path) = Split(argument);
            var folder = client.Parse(path);
            client.MergeViewMenu(folder, (bar, cookie) =>
            {
                // Only an item the folder merged itself, with no submenu of its own, can be
                // chosen. The menu bar's own items, listed by viewmenu, are never chosen here, so
                // their ids end in "merged no command".
                var entry = bar.SelectMany(e => e.All).FirstOrDefault(e => e.MenuId == int.Parse(id) && e.FromFolder && e.Items.Count == 0) ?? throw new IOException("The folder merged no command " + id + ".");
                Console.WriteLine("chose '" + entry.Text.Replace("&", "") + "': " + Codec.Hr(client.ChooseViewMenu(folder, cookie, entry.MenuId)));
            });
        }
    }
}
