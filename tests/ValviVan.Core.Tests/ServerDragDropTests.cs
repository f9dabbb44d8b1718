/*
 * Starts the example directory server on a temporary folder, connects a client to it, and drives
 * drops, drags and data objects through the client's commands. The tests then check the files on
 * disk and the drag events that the server records. The DirectoryServer subclass records each drag
 * event and every dropped format by name, and it adds a preferred drop effect on Begin and
 * Prepare. Its root folder marks drags on the root as having realized streams, so events on a
 * subfolder show False. ShellDataObject and Item are also checked directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Explorer;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    /// <summary>
    /// Drag and drop into a folder server started in-process on the stand-ins, and data objects out of it,
    /// sent as the Explorer stand-in sends them; the shell data object and bind data the proxy makes.
    /// </summary>
    [Collection("Server")]
    public sealed class ServerDragDropTests : IDisposable
    {
        /// <summary>
        /// A per-test folder with srv, the served tree, and local, the files dropped from.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "ServerDragDropTests-" + Guid.NewGuid().ToString("N"));
        private readonly DirectoryServer _server;
        private readonly ExplorerClient _explorer;

        public ServerDragDropTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_directory, "srv", "sub"));
            Directory.CreateDirectory(Path.Combine(_directory, "local"));
            File.WriteAllText(Path.Combine(_directory, "srv", "a.txt"), "hello world");
            File.WriteAllText(Path.Combine(_directory, "local", "d.txt"), "dropped");
            _server = new DirectoryServer(Path.Combine(_directory, "srv"));
            // The server is started before the client connects to it.
            TestHost.StartOnLoopback(_server);
            _explorer = TestHost.Connect(_server);
        }

        public void Dispose()
        {
            // The client goes first, then the server, then the folder both used.
            _explorer.Dispose();
            _server.Dispose();
            Directory.Delete(_directory, true);
        }

        private string Local(string name) => Path.Combine(_directory, "local", name);

        private string Served(string name) => Path.Combine(_directory, "srv", name);

        [Fact]
        public void DroppedFilesAreCopiedIntoTheFolder()
        {
            // Dropping the local file on the root copies it into srv; each of the three events
            // says True because the root folder realizes streams.
            Assert.Equal(ExplorerClient.DROPEFFECT_COPY, _explorer.DropFiles(_explorer.Root, new[] { Local("d.txt") }));
            Assert.Equal("dropped", File.ReadAllText(Served("d.txt")));
            Assert.Equal(new[] { "DragEnter True", "DragOver True", "DragDrop True" }, _server.Events);

            // a subfolder made by the library takes drops through the server (Explorer drops on it: SFGAO_DROPTARGET)
            Assert.Equal(ExplorerClient.SFGAO_DROPTARGET, _explorer.Attributes(_explorer.Parse("sub")) & ExplorerClient.SFGAO_DROPTARGET);
            _server.Events.Clear();
            Assert.Equal(ExplorerClient.DROPEFFECT_COPY, _explorer.DropFiles(_explorer.Parse("sub"), new[] { Local("d.txt") }));
            Assert.Equal("dropped", File.ReadAllText(Served("sub/d.txt")));
            // The subfolder is not a DirectoryRootFolder, so its drag parameters leave streams
            // unrealized.
            Assert.Equal("DragEnter False", _server.Events[0]); // the root's drag parameters are its own

            // a drag that allows no copy is refused: DragLeave, nothing copied
            _server.Events.Clear();
            File.Delete(Served("d.txt"));
            // Only a move is offered: the drop gives DROPEFFECT_NONE and the server sees DragLeave
            // after DragEnter.
            Assert.Equal(ExplorerClient.DROPEFFECT_NONE, _explorer.DropFiles(_explorer.Root, new[] { Local("d.txt") }, ExplorerClient.DROPEFFECT_MOVE));
            Assert.Equal(new[] { "DragEnter True", "DragLeave False" }, _server.Events);
            Assert.False(File.Exists(Served("d.txt")));
        }

        [Fact]
        public void DroppedFormatsComeAsDataElseConvertedDatasElseFiles()
        {
            // Format 49999 has Data0, Data1 and Data3, with no Data2, plus a file; format 49998
            // has a name and two files but no data.
            var formats = new object[]
            {
                new Dictionary<string, object> { ["Format"] = 49999, ["Data0"] = new byte[] { 1 }, ["Data1"] = new byte[] { 2, 3 }, ["Data3"] = new byte[] { 4 }, ["File0"] = "x" },
                new Dictionary<string, object> { ["Format"] = 49998, ["Name"] = "Files", ["File0"] = "x", ["File1"] = "y" },
            };
            // DragEnter with these formats and effect 1; the first item of the reply is checked as
            // 0x00000000.
            Assert.Equal("0x00000000", _explorer.DictionaryCommand(ExplorerClient.CommandDragEnter, _explorer.Root, new Dictionary<string, object> { ["Effect"] = 1, ["Formats"] = formats })[0]);
            // A format without a Name is keyed by its number as text.
            var data = _server.Dropped["49999"];
            Assert.Equal(new[] { new byte[] { 1 }, new byte[] { 2, 3 } }, (IEnumerable<byte[]>)data.ConvertedData); // up to the first gap, no files
            // With no data, the named format converts to its files.
            Assert.Equal(new[] { "x", "y" }, (IEnumerable<string>)_server.Dropped["Files"].ConvertedData);
        }

        [Fact]
        public void OnDemandDataObjectGivesItsFormatsDescriptorsAndContents()
        {
            var file = _explorer.Parse("a.txt");
            Assert.Equal(ExplorerClient.SFGAO_CANCOPY, _explorer.Attributes(file) & ExplorerClient.SFGAO_CANCOPY); // Explorer offers Copy
            var reply = _explorer.GetDataObject(_explorer.Root, new[] { file });
            // The reply carries an IpcCookie that names the data object for the calls below.
            var cookie = (long)reply.Single(kv => kv.Key == "IpcCookie").Value;

            var names = _explorer.DataObjectFormats(cookie).Select(f => ExplorerClient.FormatName(f.Format)).ToList();
            Assert.Equal(new[] { "ValviVan.Core.Cookie", "FileGroupDescriptorW", "FileContents", "CF_HDROP", "Shell IDList Array" }, names);
            // The descriptor gives the file's name and length, 11 for "hello world".
            Assert.Equal(new[] { ("a.txt", 11L) }, ExplorerClient.FileDescriptors(_explorer.DataObjectGetData(cookie, ExplorerClient.Format("FileGroupDescriptorW"))));
            // FileContents is asked as a stream for index 0, the first descriptor.
            Assert.Equal("hello world", Encoding.UTF8.GetString(_explorer.DataObjectGetData(cookie, ExplorerClient.Format("FileContents"), ExplorerClient.TYMED_ISTREAM, 0)));
            // CF_HDROP lists the real path of the served file.
            Assert.Equal(new[] { Served("a.txt") }, ShellDataObjectFormat.ParseCF_HDROPFormatData(_explorer.DataObjectGetData(cookie, ExplorerClient.CF_HDROP)));
            // an HGLOBAL format asked as a stream is converted
            Assert.Equal(_explorer.DataObjectGetData(cookie, ExplorerClient.CF_HDROP), _explorer.DataObjectGetData(cookie, ExplorerClient.CF_HDROP, ExplorerClient.TYMED_ISTREAM));

            // data set on it is given back and listed
            var effect = ExplorerClient.Format("Preferred DropEffect");
            // Preferred DropEffect is absent until set; once set it is queried, read back and
            // listed.
            Assert.False(_explorer.DataObjectQueryData(cookie, effect));
            Assert.True(_explorer.DataObjectSetData(cookie, effect, new byte[] { 1, 0, 0, 0 }));
            Assert.True(_explorer.DataObjectQueryData(cookie, effect));
            Assert.Equal(new byte[] { 1, 0, 0, 0 }, _explorer.DataObjectGetData(cookie, effect));
            Assert.Contains(effect, _explorer.DataObjectFormats(cookie).Select(f => f.Format));

            // a folder with no data object of its own leaves it to the shell; an unknown cookie has no data object
            Assert.Null(_explorer.GetDataObject(_explorer.Parse("sub"), new[] { _explorer.Parse("sub") }));
            Assert.Null(_explorer.DataObjectGetData(cookie + 1000, ExplorerClient.CF_HDROP));
            Assert.Empty(_explorer.DataObjectFormats(cookie + 1000));
        }

        [Theory]
        [InlineData(ExplorerClient.CommandBeginDragDrop, "Begin")]
        [InlineData(ExplorerClient.CommandDidDragDrop, "Prepare")]
        public void ADragOutOfTheViewSendsBackTheFormatsTheTargetAdded(int command, string type)
        {
            // Each command makes the server raise one drag event, Begin or Prepare, in which it
            // adds Preferred DropEffect; the client gets back that format with the bytes of
            // DragDropEffects.Copy, {1, 0, 0, 0}.
            var formats = _explorer.DragOut(command, _explorer.Parse("a.txt"), ExplorerClient.DROPEFFECT_COPY);
            Assert.Equal(type + " False", _server.Events.Single());
            Assert.Equal(new[] { (ExplorerClient.Format("Preferred DropEffect"), new byte[] { 1, 0, 0, 0 }) }, formats);
        }

        [Fact]
        public void AMissingFolderTakesNoDrop()
        {
            // Parse gives the id list as hex; replacing the hex of "sub" with that of "zzz" makes
            // an id list for a folder that does not exist.
            var missing = _explorer.Parse("sub").Replace(Hex("sub"), Hex("zzz"));
            Assert.Equal(ExplorerClient.DROPEFFECT_NONE, _explorer.DropFiles(missing, new[] { Local("d.txt") }));
            Assert.Null(_explorer.GetDataObject(missing, new[] { missing }));
            // No drag event reached the server.
            Assert.Empty(_server.Events);
        }

        [Fact]
        public void TheShellDataObjectKeepsItsFormatsAndTheBindDataItsFindData()
        {
            var dataObject = ShellDataObject.CreateDataObject();
            ShellDataObjectFormat.SetCF_HDROP(dataObject, new[] { "/a", "/b c" });
            ShellDataObjectFormat.SetHGlobalFormat(dataObject, ShellDataObjectFormat.CFSTR_PREFERREDDROPEFFECT, new byte[] { 2, 0, 0, 0 });
            ShellDataObjectFormat.SetCF_HDROP(dataObject, new[] { "/d" }); // replaces the first
            // Two formats remain, the HDROP format first and then the registered Preferred
            // DropEffect, since the second SetCF_HDROP replaced the first rather than adding one.
            Assert.Equal(new[] { 15, ShellDataObjectFormat.RegisterClipboardFormat(ShellDataObjectFormat.CFSTR_PREFERREDDROPEFFECT) }, ShellDataObjectFormat.EnumerateFormats(dataObject).Select(f => (int)(ushort)f.cfFormat));
            Assert.Equal(new[] { "/d" }, ShellDataObjectFormat.GetCF_HDROP(dataObject));
            Assert.Equal(new byte[] { 2, 0, 0, 0 }, ShellDataObjectFormat.GetBytes(dataObject, ShellDataObjectFormat.CFSTR_PREFERREDDROPEFFECT));
            // A format never set reads as null.
            Assert.Null(ShellDataObjectFormat.GetBytes(dataObject, ShellDataObjectFormat.CFSTR_SHELLIDLIST));

            // an item for a file that doesn't exist, described by the bind data
            var path = Served("new.txt");
            // Item.Create with a length makes an item for a path with no file, and creating it
            // leaves the disk untouched.
            var item = Item.Create(path, length: 5);
            Assert.Equal(path, item.SIGDN_FILESYSPATH);
            Assert.False(File.Exists(path));
        }

        /// <summary>
        /// Lowercase two-digit hex of the UTF-8 bytes, so "sub" gives "737562".
        /// </summary>
        private static string Hex(string name) => string.Concat(Encoding.UTF8.GetBytes(name).Select(b => b.ToString("x2")));

        /// <summary>The example's server, which copies dropped files in and whose root gives its items on demand, watched.</summary>
        private sealed class DirectoryServer : Example.DirectoryServer
        {
            private readonly string _path;

            /// <summary>
            /// The path is kept for the root folder made in GetRootFolder.
            /// </summary>
            public DirectoryServer(string path) : base(path) => _path = path;

            /// <summary>Each drag event the target saw: its type and whether streams were realized.</summary>
            public List<string> Events { get; } = new List<string>();

            /// <summary>
            /// Each format dropped, keyed by name; a later drop with the same name replaces the
            /// earlier entry.
            /// </summary>
            public Dictionary<string, ShellDataObjectFormat> Dropped { get; } = new Dictionary<string, ShellDataObjectFormat>();

            /// <summary>
            /// Makes the root the subclass below, whose drags report realized streams.
            /// </summary>
            protected override RootShellFolder GetRootFolder(ShellItemIdList idList) => new DirectoryRootFolder(idList, _path);

            protected override void OnDragDropTarget(DragDropTargetEventArgs e)
            {
                // Recorded before the base handling, as type and StreamsAreRealized, for example
                // "DragEnter True".
                Events.Add(e.Type + " " + e.StreamsAreRealized);
                foreach (var format in e.DataObject)
                {
                    Dropped[format.Name] = format;
                }
                if (e.Type == DragDropTargetEventType.Begin || e.Type == DragDropTargetEventType.Prepare)
                {
                    // Added before base.OnDragDropTarget runs; these bytes are what the drag-out
                    // test expects back.
                    e.AddFormat(ShellDataObjectFormat.CFSTR_PREFERREDDROPEFFECT, BitConverter.GetBytes((int)DragDropEffects.Copy));
                }
                base.OnDragDropTarget(e);
            }
        }

        private sealed class DirectoryRootFolder : Example.DirectoryRootFolder
        {
            public DirectoryRootFolder(ShellItemIdList idList, string path) : base(idList, path)
            {
                // Each drag on the root reports realized streams; the handler is only on the root
                // folder, so subfolders report False.
                GetDragDropParameters += (sender, e) => e.StreamsAreRealized = true;
            }
        }
    }
}
