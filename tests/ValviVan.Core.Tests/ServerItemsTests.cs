using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using Explorer;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    /// <summary>
    /// Item operations of the example's folder server, started in-process on the stand-ins and asked as
    /// the Explorer stand-in asks them: rename, set name, move, delete, recycle, name limits, select a new item.
    /// </summary>
    [Collection("Server")]
    public sealed class ServerItemsTests : IDisposable
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int SHGDN_FORPARSING = 0x8000;
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "ServerItemsTests-" + Guid.NewGuid().ToString("N"));
        private readonly PositionsServer _server;
        private readonly ExplorerClient _explorer;

        public ServerItemsTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_directory, "sub"));
            File.WriteAllText(Path.Combine(_directory, "a.txt"), "a");
            File.WriteAllText(Path.Combine(_directory, "sub", "b.txt"), "b");
            _server = new PositionsServer(_directory);
            TestHost.StartOnLoopback(_server);
            _explorer = TestHost.Connect(_server);
        }

        public void Dispose()
        {
            _explorer.Dispose();
            _server.Dispose();
            Directory.Delete(_directory, true);
        }

        /// <summary>The example's server; once its folder's view shows a new item, it asks the view where each file of the folder is.</summary>
        private sealed class PositionsServer : DirectoryServer
        {
            public PositionsServer(string path) : base(path) { }

            public Dictionary<string, int> Rows { get; private set; }

            protected override int SelectAndEditItem(FolderView folderView, NMCSAEI_FLAGS flags, string path)
            {
                var hr = base.SelectAndEditItem(folderView, flags, path);
                Rows = Directory.GetFileSystemEntries(Path.GetDirectoryName(path)).ToDictionary(p => p, p => folderView.GetItemPosition(Item.FromParsingName(p)).Value.y);
                return hr;
            }
        }

        private string OnDisk(string path) => Path.Combine(_directory, path);

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        private string NewPath(Dictionary<string, object> output) => _explorer.DisplayName(Hex((byte[])output["Pidl"]), SHGDN_FORPARSING);

        [Fact]
        public void ItemsAreRenamedMovedDeletedAndRecycledOnDisk()
        {
            var a = _explorer.Parse("a.txt");
            Assert.Equal(ExplorerClient.SFGAO_CANRENAME | ExplorerClient.SFGAO_CANDELETE | ExplorerClient.SFGAO_CANMOVE, _explorer.Attributes(a) & 0x32);

            var renamed = _explorer.RenameItem(a, "c.txt");
            Assert.Equal(0, renamed.HResult);
            Assert.Equal(OnDisk("c.txt"), NewPath(renamed.Output));
            Assert.Equal(OnDisk("a.txt"), renamed.Output["FileSystemPath"]);
            // the shell heard of it: SHCNE_RENAMEITEM, the old id list then the new one
            Assert.Equal("changenotify 0x00000001 " + a + " " + Hex((byte[])renamed.Output["Pidl"]), _explorer.Notifications.Single(n => n.StartsWith("changenotify")));

            var (hr, named) = _explorer.SetNameOf(_explorer.Parse("c.txt"), "d.txt");
            Assert.Equal(0, hr);
            Assert.Equal(OnDisk("d.txt"), _explorer.DisplayName(named, SHGDN_FORPARSING));

            var moved = _explorer.MoveItem(named, _explorer.Parse("sub"), null);
            Assert.Equal(OnDisk("sub/d.txt"), NewPath(moved.Output));
            Assert.Equal("a", File.ReadAllText(OnDisk("sub/d.txt")));

            Assert.Equal(0, _explorer.RemoveItem(_explorer.Parse("sub/d.txt")).HResult);
            Assert.Equal(0, _explorer.RecycleItem(_explorer.Parse("sub/b.txt")).HResult);
            Assert.Equal(0, _explorer.RenameItem(_explorer.Parse("sub"), "empty").HResult);
            Assert.Equal(new[] { OnDisk("empty") }, Directory.GetFileSystemEntries(_directory));
            Assert.Empty(Directory.GetFileSystemEntries(OnDisk("empty")));
        }

        [Theory]
        [InlineData("sub")] // a name taken
        [InlineData("../a.txt")] // a name no file may have, here one that leaves the folder
        public void ARenameThatFailsLeavesTheDiskAsItWas(string name)
        {
            var a = _explorer.Parse("a.txt");
            Assert.True(_explorer.RenameItem(a, name).HResult < 0);
            Assert.True(_explorer.SetNameOf(a, name).HResult < 0);
            Assert.True(File.Exists(OnDisk("a.txt")) && Directory.Exists(OnDisk("sub")));
            Assert.Equal(2, Directory.GetFileSystemEntries(_directory).Length);
        }

        [Fact]
        public void UnknownItemsAndFoldersOutsideTheNamespaceAreRefused()
        {
            var a = _explorer.Parse("a.txt");
            // the id of a.txt renamed z.txt in its bytes: an item the folder does not have
            var missing = a.Replace(Hex(System.Text.Encoding.UTF8.GetBytes("a.txt")), Hex(System.Text.Encoding.UTF8.GetBytes("z.txt")));
            Assert.Equal(E_NOTIMPL, _explorer.RemoveItem(missing).HResult);
            Assert.Equal(E_NOTIMPL, _explorer.RenameItem(missing, "c.txt").HResult);

            // a destination outside the folder's tree: the folder leaves the move to Explorer
            Assert.Equal(E_NOTIMPL, _explorer.MoveItem(a, ExplorerClient.RecycleBin, null).HResult);
            Assert.True(File.Exists(OnDisk("a.txt")));
        }

        [Fact]
        public void NameLimitsComeFromTheFolder()
        {
            Assert.Equal((null, DirectoryFolder.InvalidCharacters), _explorer.NameCharacters(_explorer.Parse("sub")));
            Assert.Equal(DirectoryFolder.MaxLength, _explorer.NameMaxLength(_explorer.Root, "a.txt"));
            // no name, no answer
            Assert.Null(_explorer.NameMaxLength(_explorer.Root, ""));
            // an item is no folder: its limits are its folder's
            Assert.Null(_explorer.NameCharacters(_explorer.Parse("a.txt")));
        }

        [Fact]
        public void ANewItemIsSelectedInTheFolderView()
        {
            // the New menu makes the file, then hands the view the shell's id list of it
            Assert.Equal(0, _explorer.NewItem(_explorer.Root, "new.txt"));
            Assert.True(File.Exists(OnDisk("new.txt")));
            // no handler took it: the server tells the shell the folder changed (SHCNE_UPDATEDIR | SHCNF_FLUSH), then
            // selects the item in the folder's view of the calling Explorer, the one its proxy published
            var expected = "changenotify 0x00001000 " + _explorer.Root + " -";
            var selection = _explorer.Selection();
            for (var i = 0; i < 60 && selection.Count == 0; i++)
            {
                Thread.Sleep(100);
                selection = _explorer.Selection();
            }
            Assert.Contains(expected, _explorer.Notifications);
            Assert.Equal(new[] { OnDisk("new.txt") }, selection.Select(pidl => _explorer.DisplayName(pidl, SHGDN_FORPARSING)));
        }

        [Fact]
        public void TheFolderViewGivesItsItemsPositionsInViewOrder()
        {
            Assert.Equal(0, _explorer.NewItem(_explorer.Root, "new.txt"));
            for (var i = 0; i < 60 && _server.Rows == null; i++)
            {
                Thread.Sleep(100);
            }
            // a row for each item, in the order the folder lists them
            var rows = _explorer.List(_explorer.Root).Select(pidl => _server.Rows[_explorer.DisplayName(pidl, SHGDN_FORPARSING)]).ToList();
            Assert.Equal(3, rows.Distinct().Count());
            Assert.Equal(rows.OrderBy(y => y), rows);
        }
    }
}
