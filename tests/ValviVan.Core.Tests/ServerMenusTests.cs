using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Explorer;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    /// <summary>
    /// Context menus and view menus of a folder server started in-process on the stand-ins, shown and invoked as
    /// the Explorer stand-in does.
    /// </summary>
    [Collection("Server")]
    public sealed class ServerMenusTests : IDisposable
    {
        /// <summary>
        /// S_FALSE is the validate answer for an id the menu lacks or a cookie that names no open
        /// menu.
        /// </summary>
        private const int S_OK = 0, S_FALSE = 1, E_NOTIMPL = unchecked((int)0x80004001);
        /// <summary>
        /// Explorer's Properties command as the folder's OnMenuInvoke receives it; the folder logs
        /// it as an int, so "OnMenuInvoke -5" is expected.
        /// </summary>
        private const int DFM_CMD_PROPERTIES = -5;
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) gives every test instance its own tree,
        /// which Dispose deletes recursively.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "ServerMenusTests-" + Guid.NewGuid().ToString("N"));
        private readonly MenuServer _server;
        private readonly ExplorerClient _explorer;

        public ServerMenusTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_directory, "sub"));
            File.WriteAllText(Path.Combine(_directory, "a.txt"), "a");
            _server = new MenuServer(_directory);
            TestHost.StartOnLoopback(_server);
            _explorer = TestHost.Connect(_server);
        }

        /// <summary>
        /// The client closes first, then the server; the directory is removed only after both ends
        /// that use it are gone.
        /// </summary>
        public void Dispose()
        {
            _explorer.Dispose();
            _server.Dispose();
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void AnItemsMenuMergesTheFolderCommandsAndInvokesThemByIdOrVerb()
        {
            // With one item selected, the MergingContextMenu handler does not return early, so the
            // top, plain and bottom merges all add their commands.
            var menu = _explorer.OpenContextMenu(_explorer.Root, new[] { _explorer.Parse("a.txt") });
            // top merge first, the plain merge's command before Properties (its id mapped to the menu id), bottom last;
            // the top merge removed Create shortcut, the plain one grayed Properties
            Assert.Equal(new[] { "top", null, "note", "properties", "bottom" }, menu.Items.Select(e => e.Verb));
            Assert.Equal(ExplorerClient.CMF_CANRENAME | ExplorerClient.CMF_ITEMMENU, menu.Flags); // flags the item left as they were
            // Index 2 is the note, because the top merge adds one entry and one entry without a
            // verb comes before the note.
            var note = menu.Items[2];
            // The help text comes from Command's help argument; the id is what the invoke by "3"
            // below relies on.
            Assert.Equal((3, "Writes a note."), (note.Id, note.Help));
            // The plain merge grayed Properties through ChangeStatesWhere while inserting the note
            // before it.
            Assert.Equal(ExplorerClient.MFS_GRAYED, menu.Items[3].State);

            // "3" invokes by the note's id, while "top" and "bottom" invoke by verb; the log keeps
            // the order of these calls.
            Assert.Equal(S_OK, _explorer.Invoke(menu, "3"));
            Assert.Equal(S_OK, _explorer.Invoke(menu, "top"));
            Assert.Equal(S_OK, _explorer.Invoke(menu, "bottom"));
            _explorer.Close(menu);
            // Each log entry is the command's verb, a space, then the comma-joined file names of
            // the selected items.
            Assert.Equal(new[] { "note a.txt", "top a.txt", "bottom a.txt" }, _server.Root.Invoked);
        }

        [Fact]
        public void TheFolderBackgroundMenuTakesTheFoldersFlagsDefaultsMappedVerbsAndCommands()
        {
            // With no items, the MergingContextMenu handler returns at once, so only the folder's
            // Refresh (built with a null verb) and Explorer's entries appear.
            var menu = _explorer.OpenContextMenu(_explorer.Root, new string[0]);
            Assert.Equal(0x100, menu.Flags); // CMF_EXTENDEDVERBS added by the folder
            Assert.Equal(new[] { "properties", null, null }, menu.Items.Select(e => e.Verb));
            // The third entry is the New menu, pointed at the folder's own path.
            Assert.Equal(_directory, menu.Items[2].NewMenuPath);

            // "refresh" is the folder's mapped verb; Properties is Explorer's, handed to the folder as its DFM_CMD
            Assert.Equal(S_OK, _explorer.Invoke(menu, "refresh"));
            // OnMenuInvoke only logs and sets no HResult, and the call comes back as E_NOTIMPL.
            Assert.Equal(E_NOTIMPL, _explorer.Invoke(menu, "properties"));
            // "refresh " ends with a space: the Refresh item has no verb, so its handler logs
            // "refresh", and the background menu has no file names to join.
            Assert.Equal(new[] { "refresh ", "OnMenuInvoke " + DFM_CMD_PROPERTIES }, _server.Root.Invoked);
            _explorer.Close(menu);

            // ShowDefaultContextMenu returns this flag; reopening makes MergeContextMenu run again
            // and store a fresh Refresh id.
            _server.Root.DefaultItems = false;
            menu = _explorer.OpenContextMenu(_explorer.Root, new string[0]);
            Assert.False(menu.DefaultItems);
            // With Explorer's default entries gone, only Refresh and the New entry (which has no
            // text) remain.
            Assert.Equal(new[] { "Refresh", null }, menu.Items.Select(e => e.Text));
            _explorer.Close(menu);
        }

        [Fact]
        public void VerbsValidateOnlyTheMenusIdsAndMergesNeedTheirMenu()
        {
            var menu = _explorer.OpenContextMenu(_explorer.Root, new[] { _explorer.Parse("a.txt") });
            // Builds the request's typed entries in "name=type:value" form, joined by commas.
            string Store(int type, int id, long cookie) => "Type=i4:" + type + ",Id=i4:" + id + ",IpcCookie=i8:" + cookie;
            // Id 3 (the note) with the menu's own cookie validates as S_OK. Id 99 is not in the
            // menu, and cookie 12345 names no open menu; both give S_FALSE.
            Assert.Equal(S_OK, ExplorerClient.HResult(_explorer.Request("DictionaryCommand", ExplorerClient.CommandGetVerb, menu.Pidl, Store(ExplorerClient.GCS_VALIDATEW, 3, menu.Cookie))));
            Assert.Equal(S_FALSE, ExplorerClient.HResult(_explorer.Request("DictionaryCommand", ExplorerClient.CommandGetVerb, menu.Pidl, Store(ExplorerClient.GCS_VALIDATEW, 99, menu.Cookie))));
            Assert.Equal(S_FALSE, ExplorerClient.HResult(_explorer.Request("DictionaryCommand", ExplorerClient.CommandGetVerb, menu.Pidl, Store(ExplorerClient.GCS_VALIDATEW, 3, 12345))));
            // With no Type entry, the request is no validate request, and GetVerb answers
            // E_NOTIMPL.
            Assert.Equal(E_NOTIMPL, ExplorerClient.HResult(_explorer.Request("DictionaryCommand", ExplorerClient.CommandGetVerb, menu.Pidl, "Id=i4:3,IpcCookie=i8:" + menu.Cookie)));
            Assert.Throws<IOException>(() => _explorer.Invoke(menu, "nosuchverb"));
            _explorer.Close(menu);

            // a top merge without the plain merge's cookie joins no menu: no cookie comes back
            var top = _explorer.Request("DictionaryCommand", ExplorerClient.CommandMergeContextMenu, menu.Pidl, "Message=i4:25,LastId=i4:10,Folder=blob:" + _explorer.Root);
            // The merge itself succeeds; top[1] is the reply line after the status.
            Assert.Equal(S_OK, ExplorerClient.HResult(top));
            Assert.DoesNotContain("IpcCookie", top[1]);

            // a missing item has no menu
            var missing = _explorer.Parse("a.txt").Replace("612e747874", "7a2e747874");
            Assert.True(ExplorerClient.HResult(_explorer.Request("DictionaryCommand", ExplorerClient.CommandMergeContextMenu, missing, "Folder=blob:" + _explorer.Root)) < 0);
            // The plain menu merge refuses the missing item just as the context menu merge does.
            Assert.True(ExplorerClient.HResult(_explorer.Request("DictionaryCommand", ExplorerClient.CommandMergeMenu, missing, "Folder=blob:" + _explorer.Root)) < 0);
        }

        [Fact]
        public void ViewMenusAreMergedIntoTheMenuBarAndUnmergedThroughTheirCookie()
        {
            // Filled inside the callback, because the GetVerb request needs the merge cookie while
            // the view menu is still merged.
            var help = "";
            // The callback runs between the merge and the unmerge and gets the bar's menus and the
            // merge cookie; the unmerge's reply is returned as a dictionary.
            var (merged, unmerged) = _explorer.MergeViewMenu(_explorer.Root, (bar, cookie) =>
            {
                // Options chosen in the bar meanwhile, its help text asked for: the merged menu answers, as a context menu does
                Assert.Equal(S_OK, _explorer.ChooseViewMenu(_explorer.Root, cookie, bar[3].Items[0].MenuId));
                // GCS_HELPTEXTW asks for the Options item by its own id, using the merge cookie.
                help = Assert.Single(_explorer.Request("DictionaryCommand", ExplorerClient.CommandGetVerb, _explorer.Root, "Type=i4:" + ExplorerClient.GCS_HELPTEXTW + ",Id=i4:" + bar[3].Items[0].Id + ",IpcCookie=i8:" + cookie), r => r.Contains("Help"));
            });
            // &Tools lands before &Help because its InsertBeforeItem is Help's id.
            Assert.Equal(new[] { "&File", "&Edit", "&View", "&Tools", "&Help" }, merged.Select(e => e.Text));
            Assert.Equal("options", merged[3].Items.Single().Verb);
            // The View menu's single item is the one the folder grayed by the text &Refresh.
            Assert.Equal(ExplorerClient.MFS_GRAYED, merged[2].Items.Single().State);
            // the folder removes what it merged: reported by the bar's menu ids
            Assert.Equal(merged[3].All.Select(e => e.MenuId), ((Array)unmerged["RemoveIds"]).Cast<int>());
            // the menu's InvokeItem, then the item's Invoke
            Assert.Equal(new[] { "InvokeItem &Options", "options " }, _server.Root.Invoked);
            // The reply escapes the space as %20, so "Sets options." comes back as
            // "Sets%20options.".
            Assert.Equal("Help=str:Sets%20options.", help);

            // Cookie 12345 names no merged view menu, so the unmerge is refused.
            Assert.Equal(E_NOTIMPL, ExplorerClient.HResult(_explorer.Request("DictionaryCommand", ExplorerClient.CommandUnmergeMenu, _explorer.Root, "Folder=blob:" + _explorer.Root + ",IpcCookie=i8:12345")));
        }

        /// <summary>
        /// Root holds the most recently created root folder, so tests see the folder that served
        /// the latest request.
        /// </summary>
        private sealed class MenuServer : ShellFolderServer
        {
            private readonly string _path;

            public MenuServer(string path) => _path = path;

            public MenuRootFolder Root { get; private set; }

            protected override RootShellFolder GetRootFolder(ShellItemIdList idList) => Root = new MenuRootFolder(idList, _path);
        }

        /// <summary>
        /// Logs every command it handles to Invoked, so tests can check which commands ran and in
        /// what order.
        /// </summary>
        private sealed class MenuRootFolder : RootShellFolder
        {
            /// <summary>
            /// The id the latest MergeContextMenu gave Refresh; MapContextMenuCommand needs it
            /// because Refresh has no verb of its own.
            /// </summary>
            private int _refreshId;

            public MenuRootFolder(ShellItemIdList idList, string path) : base(idList)
            {
                FileSystemPath = path;
                MergingContextMenu += (sender, e) =>
                {
                    // A background menu has no items, so none of the three merges add anything
                    // there.
                    if (e.Items.Count == 0)
                        return;

                    switch (e.MergeType)
                    {
                        case ShellMenuMergeType.ContextMenu:
                            // Single throws unless Explorer's menu has exactly one entry with the
                            // verb "properties".
                            var properties = e.ExistingMenu.AllItems.Single(i => i.Verb == "properties");
                            // The note is placed before Properties by that item's id.
                            e.AppendMenu.Items.Add(Command(e.AppendMenu, "&Note", "note", properties.Id, "Writes a note."));
                            e.AppendMenu.ChangeStatesWhere(new[] { properties }, i => MFS.MFS_GRAYED);
                            break;

                        case ShellMenuMergeType.ContextMenuTop:
                            e.AppendMenu.Items.Add(Command(e.AppendMenu, "&Top", "top"));
                            // Explorer's entry with the verb "link" is removed by id from the
                            // existing menu.
                            e.AppendMenu.RemoveIdsWhere(e.ExistingMenu.AllItems, i => i.Verb == "link");
                            break;

                        case ShellMenuMergeType.ContextMenuBottom:
                            e.AppendMenu.Items.Add(Command(e.AppendMenu, "&Bottom", "bottom"));
                            break;
                    }
                };
            }

            public bool DefaultItems { get; set; } = true;

            public List<string> Invoked { get; } = new List<string>();

            /// <summary>
            /// Every command built here logs its invocation and sets HResult 0 (S_OK); before
            /// defaults to -1 when no item is named.
            /// </summary>
            private ShellMenuItem Command(ShellMenu menu, string text, string verb, int before = -1, string help = null)
            {
                var item = new ShellMenuItem(menu, text) { Verb = verb, InsertBeforeItem = before, Help = help };
                item.Invoke += (sender, e) =>
                {
                    // For a background invoke, the comma-joined list of names is empty.
                    Invoked.Add((verb ?? "refresh") + " " + string.Join(",", e.Items.Select(i => Path.GetFileName(i.FileSystemPath))));
                    e.HResult = 0;
                };
                return item;
            }

            // the background menu: the folder's own
            protected override bool ShowDefaultContextMenu(IntPtr hwndOwner, IReadOnlyList<ShellItem> items) => DefaultItems;

            /// <summary>
            /// Adds CMF_EXTENDEDVERBS (0x100), which the background menu test expects in its flags.
            /// </summary>
            protected override CMF ModifyContextMenuFlags(ShellFolder folder, IntPtr hwndOwner, IReadOnlyList<ShellItem> items, CMF flags) => flags | CMF.CMF_EXTENDEDVERBS;

            /// <summary>
            /// Runs on every opening, so _refreshId always holds the id in the newest menu.
            /// </summary>
            protected override void MergeContextMenu(ShellFolder folder, IReadOnlyList<ShellItem> items, ShellMenu existingMenu, ShellMenu appendMenu)
            {
                var refresh = Command(appendMenu, "Refresh", null);
                _refreshId = refresh.Id;
                appendMenu.Items.Add(refresh);
            }

            /// <summary>
            /// Returning false for any other command leaves it unmapped; "refresh" is sent to the
            /// Refresh item's id.
            /// </summary>
            protected override bool MapContextMenuCommand(ShellFolder folder, IntPtr hwndOwner, string command, ref int inputId)
            {
                if (command != "refresh")
                    return false;

                inputId = _refreshId;
                return true;
            }

            protected override void OnMenuInvoke(ShellMenuInvokeEventArgs e) => Invoked.Add("OnMenuInvoke " + (int)e.Command);

            /// <summary>
            /// Single throws unless the bar has exactly one &amp;Help menu. InvokeItem logs the
            /// menu's item text, and the test expects that entry before the item's own Invoke
            /// entry.
            /// </summary>
            protected override void MergeViewMenu(ShellFolder folder, ShellMenu existingMenu, ShellMenu appendMenu)
            {
                var tools = new ShellMenuItem(appendMenu, "&Tools") { InsertBeforeItem = existingMenu.Items.Single(i => i.Text == "&Help").Id };
                tools.Items.Add(Command(appendMenu, "&Options", "options", help: "Sets options."));
                appendMenu.InvokeItem += (sender, e) => Invoked.Add("InvokeItem " + e.MenuItem.Text);
                appendMenu.Items.Add(tools);
                appendMenu.ChangeStatesWhere(existingMenu.AllItems.Where(i => i.Text == "&Refresh"), i => MFS.MFS_GRAYED);
            }

            /// <summary>
            /// Removes every id this merge added; the test compares them with the Tools menu's ids
            /// in the bar.
            /// </summary>
            protected override void UnmergeViewMenu(ShellFolder folder, ShellMenu existingMenu, ShellMenu appendMenu) => appendMenu.RemoveIdsRange(appendMenu.AllItemsIds);
        }
    }
}
