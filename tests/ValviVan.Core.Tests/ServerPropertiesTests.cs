using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Explorer;
using ValviVan.Core.WindowsShell;
using Xunit;
using PKey = ValviVan.Core.WindowsPropertySystem.System;

namespace ValviVan.Core.Tests
{
    /// <summary>Tests that start a folder server: the proxy stand-in listens for one server at a time.</summary>
    [CollectionDefinition("Server", DisableParallelization = true)]
    public class ServerCollection
    {
    }

    /// <summary>
    /// Properties, columns, icon and thumbnail locations of a folder server started in-process on the
    /// stand-ins, asked as the Explorer stand-in asks them.
    /// </summary>
    [Collection("Server")]
    public sealed class ServerPropertiesTests : IDisposable
    {
        private const string Storage = "{b725f130-47ef-101a-a5f1-02608c9eebac}", Summary = "{28636aa6-953d-11d2-b5d6-00c04fd918d0}";
        private const string ItemNameDisplay = Storage + " 10", Size = Storage + " 12", DateModified = Storage + " 14";
        private const string ItemType = Summary + " 11", PerceivedType = Summary + " 9", Kind = "{1e3ee840-bc2b-476c-8237-2acd1a839b22} 3";
        private const string Title = "{f29f85e0-4ff9-1068-ab91-08002b27b3d9} 2";
        /// <summary>
        /// E_FAIL answers a column index past the last one.
        /// </summary>
        private const int E_NOTIMPL = unchecked((int)0x80004001), E_FAIL = unchecked((int)0x80004005);
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "ServerPropertiesTests-" + Guid.NewGuid().ToString("N"));
        private readonly DirectoryServer _server;
        private readonly ExplorerClient _explorer;

        public ServerPropertiesTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_directory, "sub"));
            // "hello world" is 11 bytes in UTF-8, so Size reads i8:11; the "!" appended later
            // makes it 12.
            File.WriteAllText(Path.Combine(_directory, "a.txt"), "hello world");
            _server = new DirectoryServer(_directory);
            TestHost.StartOnLoopback(_server);
            _explorer = TestHost.Connect(_server);
        }

        public void Dispose()
        {
            _explorer.Dispose();
            _server.Dispose();
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void PropertiesAreReadCheckedAndSet()
        {
            var file = _explorer.Parse("a.txt");
            Assert.Equal("i8:11", _explorer.PropertyValue(file, Size));
            Assert.Equal("i4:1", _explorer.PropertyValue(file, PerceivedType)); // PERCEIVED_TYPE_TEXT, as text/plain
            Assert.True(_explorer.IsPropertyWritable(file, Title));

            _explorer.SetProperty(file, Title, "str:Greeting");
            Assert.Equal("str:Greeting", _explorer.PropertyValue(file, Title));
        }

        [Fact]
        public void PropertyStoreIsFrozenAtInitAndDroppedAtDispose()
        {
            var file = _explorer.Parse("a.txt");
            // Values read through this cookie come from the store opened here, not from the file
            // as it is now.
            var cookie = _explorer.OpenPropertyStore(file);
            var keys = _explorer.PropertyKeys(cookie, file);
            Assert.Contains(ItemNameDisplay, keys);
            Assert.Contains(PerceivedType, keys);

            File.AppendAllText(Path.Combine(_directory, "a.txt"), "!");
            // The cookie still gives 11 after the append, while a read without a cookie sees 12.
            Assert.Equal("i8:11", _explorer.PropertyValue(file, Size, cookie));
            Assert.Equal("i8:12", _explorer.PropertyValue(file, Size));
            Assert.Equal(new[] { "0x00000000", "0" }, _explorer.Request("Command", cookie, ExplorerClient.CommandPropertyStoreCommit, "-", 0));

            _explorer.Request("Command", cookie, ExplorerClient.CommandDispose, "-", 0);
            // Once the store is disposed, GetCount on its cookie still answers S_OK, with a count
            // of 0.
            Assert.Equal(new[] { "0x00000000", "0" }, _explorer.Request("Command", cookie, ExplorerClient.CommandPropertyStoreGetCount, "-", 0));
            // With the store gone, a read through the cookie gives the file's current size again.
            Assert.Equal("i8:12", _explorer.PropertyValue(file, Size, cookie));
        }

        [Fact]
        public void ColumnsGiveKeysStatesAndTheDefaultColumns()
        {
            var columns = _explorer.Columns(_explorer.Root);
            Assert.Equal(new[] { ItemNameDisplay, ItemType, Size, DateModified, PerceivedType, Kind }, columns.Select(c => c.Key));
            // Bit 0x10 is set on the name column but not on Size (index 2).
            Assert.Equal(0x10, columns[0].State & 0x10); // SHCOLSTATE_ONBYDEFAULT
            Assert.Equal(0, columns[2].State & 0x10);
            // An index equal to Count is one past the last column.
            Assert.Equal(E_FAIL, ExplorerClient.HResult(_explorer.Request("FolderGetColumn", _explorer.Root, columns.Count)));
            Assert.Equal(E_NOTIMPL, ExplorerClient.HResult(_explorer.Request("FolderGetDefaultColumnState", _explorer.Root, columns.Count)));

            // (sort << 32) | display, only from a folder that has them
            Assert.Equal(new[] { "0x00000000", ((2L << 32) | 1).ToString() }, _explorer.Request("Command", 0, ExplorerClient.CommandGetDefaultColumn, _explorer.Root, 0));
            // The subfolder overrides neither default, so it has no default column.
            Assert.Null(_explorer.DefaultColumn(_explorer.Parse("sub")));

            // a column id key (PSGUID_FOLDER_COLUMNID, index) reads the column's own property
            Assert.Equal("i8:11", _explorer.PropertyValue(_explorer.Parse("a.txt"), "{9e5e05ac-1936-4a75-94f7-4704b8b01923} 2"));
        }

        [Fact]
        public void CustomColumnDetailsComeFromTheFolderElseTheKey()
        {
            // Name "Title!" and width 30 come from the folder's GetDynamicColumnDetails handler.
            Assert.Equal(new object[] { "Title!", 0, 30 }, _explorer.CustomColumnDetails(_explorer.Root, Title).Select(kv => kv.Value));
            // The handler leaves Size alone, so its name falls back to the key string.
            Assert.Equal(Size, _explorer.CustomColumnDetails(_explorer.Root, Size).Single(kv => kv.Key == "Name").Value);
            Assert.True(ExplorerClient.HResult(_explorer.Request("DictionaryCommand", ExplorerClient.CommandGetCustomColumnDetailsOf, _explorer.Root, "Key=str:nokey")) < 0);
        }

        [Fact]
        public void ManagedColumnsComeBackChangedOrResetOnlyWhenTheFolderChangedThem()
        {
            var visible = new[] { (ItemNameDisplay, ExplorerClient.CM_STATE_VISIBLE), (ItemType, ExplorerClient.CM_STATE_VISIBLE) };
            // With only the name and type visible, the folder narrows the name column and adds
            // Size.
            var reply = _explorer.ManageColumns(_explorer.Root, visible).ToDictionary(kv => kv.Key, kv => kv.Value);
            // the folder added Size and narrowed the name: a reset, with every column of the view
            Assert.Equal(true, reply["Reset"]);
            // Turns the reply's column lists into one dictionary per column.
            List<Dictionary<string, object>> Columns() => ((object[])reply["Columns"]).Cast<List<KeyValuePair<string, object>>>().Select(c => c.ToDictionary(kv => kv.Key, kv => kv.Value)).ToList();
            var columns = Columns();
            Assert.Equal(new[] { ItemNameDisplay, ItemType, Size }, columns.Select(c => c["Key"]));
            Assert.Equal(10, columns[0]["Width"]);
            Assert.Equal(ExplorerClient.CM_STATE_VISIBLE, columns[2]["State"]);

            // a removal alone: the folder takes the title out of a view showing it
            reply = _explorer.ManageColumns(_explorer.Root, new[] { (ItemNameDisplay, ExplorerClient.CM_STATE_VISIBLE), (Title, ExplorerClient.CM_STATE_VISIBLE) }).ToDictionary(kv => kv.Key, kv => kv.Value);
            Assert.Equal(true, reply["Reset"]);
            Assert.Equal(new[] { ItemNameDisplay }, Columns().Select(c => c["Key"]));

            // The subfolder does not manage columns, so its reply is empty.
            Assert.Empty(_explorer.ManageColumns(_explorer.Parse("sub"), visible));
        }

        [Fact]
        public void PropertiesAppliedToAnItemAreReadThenSetByItsFolder()
        {
            var file = _explorer.Parse("a.txt");
            var before = _explorer.ApplyPropertiesGet(file, new[] { Size, Title });
            // Title is still unset, so its value is null; the third value is the item's file
            // system path.
            Assert.Equal(new object[] { 11L, null, Path.Combine(_directory, "a.txt") }, before.Select(kv => kv.Value));

            _explorer.ApplyPropertiesSet(file, new Dictionary<string, object> { [Title] = "Greeting" });
            Assert.Equal("str:Greeting", _explorer.PropertyValue(file, Title));
            // a folder that doesn't handle the operation refuses it
            File.WriteAllText(Path.Combine(_directory, "sub", "b.txt"), "b");
            // The space in the key is escaped as %20 to fit the request's entry format.
            Assert.Equal(E_NOTIMPL, ExplorerClient.HResult(_explorer.Request("DictionaryCommand", ExplorerClient.CommandApplyPropertiesToItemSet, _explorer.Parse("sub/b.txt"), Title.Replace(" ", "%20") + "=str:x")));
        }

        [Fact]
        public void IconAndThumbnailLocations()
        {
            // The subfolder's icon is index 4 of shell32.dll; the file has no icon location.
            Assert.Equal(("shell32.dll", 4, 0), _explorer.IconLocation(_explorer.Parse("sub")));
            Assert.Null(_explorer.IconLocation(_explorer.Parse("a.txt")));
            // For a 96-pixel request, the file gives its own path, IEIFLAG_ASPECT and 1 << 28
            // (268435456).
            Assert.Equal((Path.Combine(_directory, "a.txt"), ExplorerClient.IEIFLAG_ASPECT, 1 << 28), _explorer.ImageLocation(_explorer.Parse("a.txt"), 96));
            Assert.Equal(E_NOTIMPL, ExplorerClient.HResult(_explorer.Request("ImageGetLocation", _explorer.Parse("sub"), 96, 96, 32, 0)));
        }

        [Fact]
        public void AMissingItemHasNoPropertiesStoreOrLocations()
        {
            var file = _explorer.Parse("a.txt");
            // Swaps the name's hex bytes inside the id list, so it names an item the folder lacks.
            var missing = file.Replace(Hex("a.txt"), Hex("z.txt"));
            Assert.True(ExplorerClient.HResult(_explorer.Request("ItemGetPropertyValue", 0, missing, Size)) < 0);
            Assert.True(ExplorerClient.HResult(_explorer.Request("ItemIsPropertyWritable", 0, missing, Title)) < 0);
            Assert.True(ExplorerClient.HResult(_explorer.Request("ItemSetPropertyValue", 0, missing, Title, "str:x")) < 0);
            // Opening a property store on the missing item fails as well.
            Assert.True(ExplorerClient.HResult(_explorer.Request("Command", 5, ExplorerClient.CommandPropertyStoreInit, missing, 0)) < 0);
            Assert.True(ExplorerClient.HResult(_explorer.Request("IconGetLocation", missing, ExplorerClient.GIL_FORSHELL)) < 0);
            Assert.True(ExplorerClient.HResult(_explorer.Request("ImageGetLocation", missing, 96, 96, 32, 0)) < 0);
        }

        /// <summary>
        /// Writes each UTF-8 byte as two lowercase hex digits, so "a.txt" becomes 10 characters.
        /// </summary>
        private static string Hex(string name) => string.Concat(System.Text.Encoding.UTF8.GetBytes(name).Select(b => b.ToString("x2")));

        private sealed class DirectoryServer : ShellFolderServer
        {
            private readonly string _path;

            public DirectoryServer(string path) => _path = path;

            /// <summary>
            /// A new root folder is built every time one is asked for; the folder keeps no state of
            /// its own.
            /// </summary>
            protected override RootShellFolder GetRootFolder(ShellItemIdList idList) => new DirectoryRootFolder(idList, _path);
        }

        private sealed class DirectoryRootFolder : RootShellFolder
        {
            public DirectoryRootFolder(ShellItemIdList idList, string path) : base(idList)
            {
                FileSystemPath = path;
                // Only Title gets a custom name and width; other keys keep their defaults.
                GetDynamicColumnDetails += (sender, e) =>
                {
                    if (e.PropertyKey == PKey.Title)
                    {
                        e.Name = "Title!";
                        e.DefaultWidth = 30;
                    }
                };
            }

            protected override void OnManageColumnsEvent(object sender, ManageColumnsEventArgs e)
            {
                // RemoveVisibleColumn returns true once it has taken Title out, so that change is
                // the only one made.
                if (e.RemoveVisibleColumn(PKey.Title))
                    return;

                e.GetColumn(PKey.ItemNameDisplay).Width = 10;
                // Size is added as visible, and the view's reply then lists it after the two
                // columns it sent.
                e.SetVisibleColumn(new ShellColumn(PKey.Size) { State = CM_STATE.CM_STATE_VISIBLE });
            }

            protected override void OnOperate(ShellOperationEventArgs e)
            {
                if (e.Operation == ShellOperation.SetProperties)
                {
                    foreach (var value in e.PropertyValues)
                    {
                        e.Item.SetPropertyValue(value.Key, value.Value);
                    }
                    // Set only after every value has been written to the item.
                    e.HResult = 0;
                }
            }

            protected override int GetDefaultSortedColumn() => 2;

            protected override int GetDefaultDisplayColumn() => 1;
        }
    }
}
