/*
 * Drives open Explorer folder windows through the View wrapper: opening a folder with items
 * selected, reading and changing the selection, navigating and quitting, and finding views
 * published in the Running Object Table. Each test builds a temp folder holding sub, a.txt and
 * b.txt and removes it on dispose. WindowOf maps a filesystem path to the single open window
 * showing it and returns null once that window is closed, which is how the tests check that their
 * windows went away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ExplorerWindowsTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "vvwindows-" + Guid.NewGuid().ToString("N"));

        public ExplorerWindowsTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_root, "sub"));
            File.WriteAllText(Path.Combine(_root, "a.txt"), "a");
            File.WriteAllText(Path.Combine(_root, "b.txt"), "b");
        }

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// SingleOrDefault throws if two windows show the same folder, so each test must leave at
        /// most one window per path; it returns null when none does.
        /// </summary>
        private View WindowOf(string folder) => View.Windows.SingleOrDefault(v => v.Folder.SIGDN_FILESYSPATH == folder);

        [Fact]
        public void OpensAFolderWindowSelectsBrowsesAndQuits()
        {
            var a = Item.FromParsingName(Path.Combine(_root, "a.txt"));
            var b = Item.FromParsingName(Path.Combine(_root, "b.txt"));
            // Both items share a parent, so one call opens _root's window with a and b selected; 0
            // is the success result.
            Assert.Equal(0, View.OpenAndSelect(new IWithIdList[] { a, b }));

            var view = WindowOf(_root);
            var folderView = view.FolderView;
            Assert.Equal(new[] { "a.txt", "b.txt" }, folderView.Selection.Select(i => i.SIGDN_NORMALDISPLAY));
            // The view holds three entries, the two files and the sub folder; Items is sorted
            // before comparing because its order is the view's own.
            Assert.Equal(3, folderView.GetItemCount(SVGIO.SVGIO_ALLVIEW));
            Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, folderView.Items.Select(i => i.SIGDN_NORMALDISPLAY).OrderBy(n => n));
            // GetItemIndex with a predicate has to agree with b.txt's position in Items'
            // enumeration order.
            Assert.Equal(folderView.Items.ToList().FindIndex(i => i.SIGDN_NORMALDISPLAY == "b.txt"), folderView.GetItemIndex(i => i.SIGDN_NORMALDISPLAY == "b.txt"));
            Assert.Equal("a.txt", folderView.FocusedItem.SIGDN_NORMALDISPLAY);
            Assert.Equal(SVSIF.SVSI_SELECT | (SVSIF)0x10, folderView.GetSelectionState(a)); // and SVSI_FOCUSED
            Assert.NotEqual(IntPtr.Zero, view.Browser.Hwnd);

            // SVSI_DESELECTOTHERS drops a from the selection, leaving only b.
            folderView.SelectItems(new[] { b }, SVSIF.SVSI_SELECT | SVSIF.SVSI_DESELECTOTHERS);
            Assert.Equal(new[] { "b.txt" }, folderView.Selection.Select(i => i.SIGDN_NORMALDISPLAY));
            view.DeselectAllItems();
            Assert.Empty(folderView.Selection);

            var events = new List<int>();
            // The events object is disposed only after Quit, so NavigateComplete2 from BrowseTo
            // and OnQuit from Quit are both collected while it is attached.
            using (var browserEvents = new BrowserEvents(view.Browser))
            {
                browserEvents.Event += (s, e) => events.Add(e.DispId);
                view.Browser.BrowseTo(Item.FromParsingName(Path.Combine(_root, "sub")));
                // BrowseTo navigates this same window, so its view now shows sub rather than
                // _root.
                Assert.Equal(Path.Combine(_root, "sub"), view.Browser.View.Folder.SIGDN_FILESYSPATH);
                view.Browser.Quit();
            }
            Assert.Equal(new[] { 252, 253 }, events); // NavigateComplete2, OnQuit
            // The window that was showing sub is gone after Quit.
            Assert.Null(WindowOf(Path.Combine(_root, "sub")));
        }

        [Fact]
        public void OpeningAFolderAsItselfSelectsNothingAndReusesItsWindow()
        {
            var folder = Item.FromParsingName(_root);
            // Opening the same folder twice must not make a second window, or WindowOf would throw
            // on two matches.
            View.Open(folder, OFASI.OFASI_OPENFOLDER);
            View.Open(folder, OFASI.OFASI_OPENFOLDER);

            var view = WindowOf(_root);
            Assert.Empty(view.FolderView.Selection);
            Assert.Equal(0, View.DesktopView.Folder.IdList.IdCount); // the namespace root
            view.DestroyViewWindow();
            Assert.Null(WindowOf(_root));
        }
    
        [DllImport("ole32")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable pprot);

        [DllImport("ole32", CharSet = CharSet.Unicode)]
        private static extern int CreateItemMoniker(string lpszDelim, string lpszItem, out IMoniker ppmk);

        [Fact]
        public void FindsTheViewsPublishedInTheRunningObjectTable()
        {
            View.Open(Item.FromParsingName(_root), OFASI.OFASI_OPENFOLDER);
            var view = WindowOf(_root);

            // what the proxy does in a process that shows the folder: publish the view's browser
            GetRunningObjectTable(0, out var table);
            // The moniker name holds a prefix, a braced GUID and a process id after the last
            // colon; View.DialogWindows is expected to read 4242 back from it.
            CreateItemMoniker("!", "ValviVan:" + Guid.NewGuid().ToString("B") + ":4242", out var moniker);
            // The same object is also registered under a name without the ValviVan prefix;
            // Single() below shows that this entry is ignored.
            CreateItemMoniker("!", "Other:4242", out var other);
            // Register returns the cookie Revoke needs; the finally block revokes both, so the
            // table keeps no entries after a failed assertion.
            int cookie = table.Register(0, view.Browser.NativeObject, moniker);
            int otherCookie = table.Register(0, view.Browser.NativeObject, other);
            try
            {
                var published = View.DialogWindows.Single();
                Assert.Equal(4242, published.ProcessId);
                Assert.Equal(_root, published.Folder.SIGDN_FILESYSPATH);
            }
            finally
            {
                table.Revoke(cookie);
                table.Revoke(otherCookie);
                view.DestroyViewWindow();
            }
            // With both entries revoked and the window destroyed, no published views remain.
            Assert.Empty(View.DialogWindows);
        }
    }
}
