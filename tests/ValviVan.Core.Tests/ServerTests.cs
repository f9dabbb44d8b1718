/*
 * Runs an in-process folder server over a temporary directory tree and drives it through
 * ExplorerClient the way a shell client would. The tests check listing, attributes, display names,
 * item streams, enumeration batches, error results and licensing notices, plus the dictionary
 * commands for information bars, folder settings, file dialogs, command status and execution, URIs
 * and refresh. xUnit makes a new instance per test, so the constructor builds the tree and starts
 * a new DirectoryServer on loopback, and Dispose tears both down. A test that shapes the root sets
 * Setup before connecting, because Setup runs inside GetRootFolder as each root is made. Root then
 * points at the latest root, whose recorded choices the test reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Explorer;
using Microsoft.Win32;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    /// <summary>
    /// A folder server started in-process on the stand-ins, browsed as the Explorer stand-in browses it.
    /// </summary>
    [Collection(nameof(ProxyTests))]
    public sealed class ServerTests : IDisposable
    {
        /// <summary>
        /// Shell attribute bits, used as masks on the value that ExplorerClient.Attributes returns.
        /// </summary>
        private const int SFGAO_FOLDER = 0x20000000, SFGAO_STREAM = 0x400000;
        private const int SHGDN_FORPARSING = 0x8000;
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        /// <summary>
        /// A new GUID in the name gives each test instance its own tree, so instances never share
        /// files.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "ServerTests-" + Guid.NewGuid().ToString("N"));
        private readonly DirectoryServer _server;

        /// <summary>
        /// Builds root/a.txt ("hello world", 11 bytes) and root/sub/b.txt ("inner", 5 bytes),
        /// giving two root children and one child in sub, which the listing and reading tests count
        /// on; TestHost.Ensure runs before any server is made.
        /// </summary>
        public ServerTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_directory, "sub"));
            File.WriteAllText(Path.Combine(_directory, "a.txt"), "hello world");
            File.WriteAllText(Path.Combine(_directory, "sub", "b.txt"), "inner");
            _server = new DirectoryServer(_directory);
            TestHost.StartOnLoopback(_server);
        }

        /// <summary>
        /// The server is disposed first, then the whole tree, including any cache folder a test
        /// added, is removed recursively.
        /// </summary>
        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Each call opens a new client connection to the running server; tests wrap it in using so
        /// the connection ends with the block.
        /// </summary>
        private ExplorerClient Connect() => TestHost.Connect(_server);

        [Fact]
        public void StartFindsAndRegistersTheProxyAndStopEndsIt()
        {
            // Starting the server found a proxy DLL whose file name has the ValviVan.Proxy. prefix
            // and registered it per user: the default value of InprocServer32 under the folder
            // CLSID, written in braces and upper case, must be that DLL's path.
            Assert.StartsWith("ValviVan.Proxy.", Path.GetFileName(_server.NativeProxy.DllPath));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + ShellFolderServer.FolderId.ToString("B").ToUpperInvariant() + @"\InprocServer32"))
            {
                Assert.Equal(_server.NativeProxy.DllPath, key?.GetValue(null));
            }
            // The binding text carries the port between square brackets; the first connection must
            // succeed so that a refused second one later shows Stop closed the listener.
            var port = Connect().Info["IpcStringBinding"];

            _server.Stop();
            // Split on '[' and ']' puts the bracketed port at index 1; once stopped, a new client
            // on that port gets a SocketException.
            Assert.Throws<SocketException>(() => new ExplorerClient(int.Parse(((string)port).Split('[', ']')[1])));
            _server.Dispose();
            Assert.True(_server.IsDisposed);
        }

        [Fact]
        public void ASecondStartTheProxyRefusesLeavesTheRunningServerServing()
        {
            // A second server on the same directory is refused at start while the first one is
            // running.
            var second = new DirectoryServer(_directory);
            Assert.ThrowsAny<Exception>(() => TestHost.StartOnLoopback(second));
            second.Stop(ServerStopOptions.DontStopListening); // its handlers leave the proxy, which keeps serving
            // Forcing a collection and waiting for finalizers lets any cleanup of the abandoned
            // second server run before the first is used again.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            using (var explorer = Connect())
            {
                // The first server still answers normally: the usual licensing notice, then the
                // two root children.
                Assert.Equal(new[] { "licensing LicenseDataIsValid=bool:0" }, explorer.Notifications);
                Assert.Equal(2, explorer.List(explorer.Root).Count());
            }
        }

        [Fact]
        public void BrowseListsFoldersWithNamesAndAttributes()
        {
            using (var explorer = Connect())
            {
                // Children are keyed by their normal display name so each can be picked out by
                // file name.
                var root = explorer.List(explorer.Root).ToDictionary(child => explorer.DisplayName(child));
                Assert.Equal(new[] { "a.txt", "sub" }, root.Keys.OrderBy(k => k));
                Assert.NotEqual(0, explorer.Attributes(root["sub"]) & SFGAO_FOLDER);
                // Masking both bits and comparing with SFGAO_STREAM checks that the file is a
                // stream and not a folder.
                Assert.Equal(SFGAO_STREAM, explorer.Attributes(root["a.txt"]) & (SFGAO_FOLDER | SFGAO_STREAM));
                // With SHGDN_FORPARSING the display name is the full file system path, not just
                // the file name.
                Assert.Equal(Path.Combine(_directory, "a.txt"), explorer.DisplayName(root["a.txt"], SHGDN_FORPARSING));

                var sub = explorer.List(explorer.Parse("sub"));
                Assert.Equal(new[] { "b.txt" }, sub.Select(child => explorer.DisplayName(child)));
            }
        }

        [Fact]
        public void ContentIsReadThroughTheItemStream()
        {
            using (var explorer = Connect())
            {
                Assert.Equal("inner", Encoding.UTF8.GetString(explorer.Read(explorer.Parse("sub/b.txt"), 2)));
                // Stat records the name and size of the last stream read: "inner" is 5 bytes.
                Assert.Equal(("b.txt", 5L), explorer.Stat);
            }
        }

        [Fact]
        public void WebContentsAreReadThroughTheItemStream()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var url = prefix + "a.txt";
            using (var http = new HttpListener())
            {
                http.Prefixes.Add(prefix);
                http.Start();
                // Background thread that answers every request with the same 12-byte body until
                // GetContext throws when the listener is disposed, which ends the loop.
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var response = http.GetContext().Response;
                            var body = Encoding.UTF8.GetBytes("from the web");
                            response.ContentLength64 = body.Length;
                            response.OutputStream.Write(body, 0, body.Length);
                            response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // stopped
                    }
                }) { IsBackground = true }.Start();

                var cache = new WebFileCache(Path.Combine(_directory, "cache"));
                var reads = 0;
                // reads++ is checked before incrementing, so Content gives WebFileShellContent for
                // calls 0, 1 and 2 and WebCacheShellContent from then on; six rounds reach both
                // kinds.
                _server.Setup = folder => folder.Content = () => reads++ < 3 ? new WebFileShellContent(url) : (ShellContent)new WebCacheShellContent(cache, url);
                using (var explorer = Connect())
                {
                    // Stat then reads, each stream disposed when done (a client keeps two connections to a host)
                    for (var i = 0; i < 6; i++)
                    {
                        Assert.Equal("from the web", Encoding.UTF8.GetString(explorer.Read(explorer.Parse("a.txt"))));
                        // "from the web" is 12 bytes in UTF-8, and the stat has to report that
                        // size for both content kinds.
                        Assert.Equal(12L, explorer.Stat.Size);
                    }
                }
            }
        }

        [Fact]
        public void EnumerationAnswersFalseOnAShortBatch()
        {
            using (var explorer = Connect())
            {
                var cookie = explorer.NewCookie();
                // The cookie names one enumeration across the FolderEnumInit and FolderEnumNext
                // calls that follow.
                Assert.Equal(0, ExplorerClient.HResult(explorer.Request("FolderEnumInit", cookie, explorer.Root, 0, ExplorerClient.EnumerationFlags)));
                // The first two fields of a reply are the HRESULT and the fetched count; asking
                // for 1 of the 2 root children gives S_OK and 1.
                Assert.Equal(new[] { "0x00000000", "1" }, explorer.Request("FolderEnumNext", cookie, 1).Take(2));
                // Asking for 5 when 1 is left returns that one with S_FALSE (0x00000001) because
                // the batch is short.
                Assert.Equal(new[] { "0x00000001", "1" }, explorer.Request("FolderEnumNext", cookie, 5).Take(2));
                // Once nothing is left, the reply is exactly S_FALSE and a count of 0, with no
                // item fields.
                Assert.Equal(new[] { "0x00000001", "0" }, explorer.Request("FolderEnumNext", cookie, 5));
            }
        }

        [Fact]
        public void UnknownIdListsAndMissingItemsAreNotFound()
        {
            using (var explorer = Connect())
            {
                var file = explorer.Parse("a.txt");
                // the id of a.txt renamed z.txt in its bytes: an item the folder does not have
                var missing = file.Replace(Hex("a.txt"), Hex("z.txt"));
                // Opening a stream on an id the folder does not have fails with a negative
                // HRESULT.
                Assert.True(ExplorerClient.HResult(explorer.Request("ItemStreamInit", explorer.NewCookie(), missing)) < 0);
                // Parsing a name that is not in the directory returns this error code.
                Assert.Equal(unchecked((int)0x80070002), ExplorerClient.HResult(explorer.Request("FolderParseDisplayName", explorer.Root, 0, "missing", 0)));
                // an item under that missing folder
                var under = ExplorerClient.Combine(missing, file.Substring(explorer.Root.Length - 4));
                // An item below a missing parent gives a different error code from a missing name.
                Assert.Equal(unchecked((int)0x80070003), ExplorerClient.HResult(explorer.Request("ItemGetAttributes", under, -1)));
            }
        }

        [Fact]
        public void LicensingTellsTheServerItsLicenceDataIsNotValid()
        {
            LicensingEventArgs heard = null;
            // The handler keeps the last event so its flags and data can be checked after Connect.
            _server.Licensing += (sender, e) => heard = e;
            using (var explorer = Connect())
            {
                Assert.False(heard.HasExpired);
                Assert.Equal(false, heard.Data["LicenseDataIsValid"]);
                // ClientProcessId is this test process, since the client runs in process.
                Assert.Equal(Process.GetCurrentProcess().Id, heard.Data["ClientProcessId"]);
                Assert.Equal(new[] { "licensing LicenseDataIsValid=bool:0" }, explorer.Notifications);

                // licence data comes from the proxy alone: a client's own Licensing request is refused
                Assert.True(ExplorerClient.HResult(explorer.Request("Licensing", 0, "LicenseDataIsValid=bool:1")) < 0);
                Assert.Equal(false, heard.Data["LicenseDataIsValid"]);
            }
            // After a connection the static licence state is readable and false; the two
            // properties below throw InvalidOperationException while the data is not valid.
            Assert.False(ShellFolderServer.LicenseDataIsValid);
            Assert.Throws<InvalidOperationException>(() => ShellFolderServer.LicenseHasExpired);
            Assert.Throws<InvalidOperationException>(() => ShellFolderServer.LicenseRegisteredCompany);

            // a handler that cancels keeps the proxy from telling the client
            _server.Licensing += (sender, e) => e.Cancel = true;
            using (var explorer = Connect())
            {
                Assert.Empty(explorer.Notifications);
            }
        }

        [Fact]
        public void InformationBarShowsItsMenuAndTheFolderRunsTheChosenItem()
        {
            var id = Guid.NewGuid();
            // The message has spaces on both sides so the test can check they are trimmed at 216
            // and in the menu text.
            _server.Setup = folder => folder.Bar = new InformationBar { Guid = id, Message = " Read only " };
            using (var explorer = Connect())
            {
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.GetInfoBar, explorer.Root, null, out var bar));
                Assert.Equal(id, bar["Guid"]);
                Assert.Equal("Read only", bar["Message"]);

                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.GetInfoBarMenu, explorer.Root, bar, out var menu));
                // Items is an object array holding one menu item, which arrives as a list of
                // key/value pairs and is turned into a dictionary here.
                var item = ((List<KeyValuePair<string, object>>)((object[])menu["Items"]).Single()).ToDictionary(kv => kv.Key, kv => kv.Value);
                Assert.Equal("&Open Read only", item["Text"]);

                // HandleInfoBarMenu takes the bar dictionary plus a window handle and the chosen
                // item's Id.
                bar["Hwnd"] = 0L;
                bar["Id"] = item["Id"];
                explorer.DictionaryCommand(ExplorerClient.HandleInfoBarMenu, explorer.Root, bar, out _);
                // The folder records the bar's GUID, the trimmed message and the chosen Id.
                Assert.Equal((id, "Read only", (int)item["Id"]), _server.Root.Chosen.Single());

                // a bar needs a message; files have none
                _server.Root.Bar = new InformationBar { Guid = id, Message = " " };
                Assert.Equal(E_NOTIMPL, explorer.DictionaryCommand(ExplorerClient.GetInfoBar, explorer.Root, null, out _));
                // A file has no information bar, so it gets E_NOTIMPL as well.
                Assert.Equal(E_NOTIMPL, explorer.DictionaryCommand(ExplorerClient.GetInfoBar, explorer.Parse("a.txt"), null, out _));
            }
        }

        [Fact]
        public void FolderSettingsAreSentOnlyWhenTheFolderSetsThem()
        {
            // Only the ViewCreated request sets values; every other request leaves the settings
            // untouched.
            _server.Setup = folder => folder.GetFolderSettings += (sender, e) =>
            {
                if (e.Type == GetFolderSettingsEventType.ViewCreated)
                {
                    e.ViewMode = FOLDERVIEWMODE.FVM_DETAILS;
                    e.EmptyText = new string('x', 600);
                }
            };
            using (var explorer = Connect())
            {
                // Type 1 is answered with the values set for ViewCreated, so that is the type it
                // maps to.
                var input = new Dictionary<string, object> { ["Type"] = 1, ["Hwnd"] = 0L };
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.GetFolderSettings, explorer.Root, input, out var settings));
                Assert.Equal((int)FOLDERVIEWMODE.FVM_DETAILS, settings["ViewMode"]);
                // The 600-character empty text comes back cut to 512 characters.
                Assert.Equal(512, ((string)settings["EmptyText"]).Length);
                // IconSize was never set and comes back as -1.
                Assert.Equal(-1, settings["IconSize"]);

                input["Type"] = 2; // nothing set for the empty text request
                Assert.Equal(E_NOTIMPL, explorer.DictionaryCommand(ExplorerClient.GetFolderSettings, explorer.Root, input, out _));
                // With no Type at all, nothing is set and the answer is E_NOTIMPL.
                input.Remove("Type");
                Assert.Equal(E_NOTIMPL, explorer.DictionaryCommand(ExplorerClient.GetFolderSettings, explorer.Root, input, out _));
            }
        }

        [Fact]
        public void FileDialogEventsReachTheFolderAndItsAnswerGoesBack()
        {
            FileDialogEventArgs heard = null;
            // wanted is captured by the handler, so changing it at 298 changes later answers.
            var wanted = FileDialogEventProperties.FileName | FileDialogEventProperties.Folder;
            _server.Setup = folder =>
            {
                folder.GetFileDialogProperties += (sender, e) => e.Properties = wanted;
                folder.FileDialogEvent += (sender, e) =>
                {
                    heard = e;
                    if (e is OverwriteFileDialogEventArgs overwrite)
                        overwrite.Response = FDE_OVERWRITE_RESPONSE.FDEOR_REFUSE;
                };
            };
            using (var explorer = Connect())
            {
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.GetFileDialogProperties, explorer.Root, new Dictionary<string, object> { ["Type"] = 7 }, out var properties));
                // The two flags the handler sets come back as the combined value 10.
                Assert.Equal(10, properties["Properties"]);

                // IdList turns the hex form into the value the dictionaries carry; the Folder and
                // Items entries use it.
                var file = ExplorerClient.IdList(explorer.Parse("a.txt"));
                var input = new Dictionary<string, object>
                {
                    ["Type"] = 1, ["Hwnd"] = 0L, ["Options"] = -1, ["FileName"] = "a.txt", ["Folder"] = ExplorerClient.IdList(explorer.Root), ["Items"] = new object[] { file },
                };
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.FileDialogEvent, explorer.Root, input, out _));
                Assert.Equal(FileDialogEventType.FileOk, heard.Type);
                Assert.False(heard.IsCommonDialog); // Options -1
                Assert.Equal("a.txt", heard.FileName);
                Assert.Equal(new ShellItemIdList(file), heard.ItemIdList);
                Assert.Equal(new ShellItemIdList(ExplorerClient.IdList(explorer.Root)), heard.FolderIdList);
                // The FileOk request leaves ResultsIdLists null even though Items was given.
                Assert.Null(heard.ResultsIdLists);

                // Type 7 reaches the folder as an OverwriteFileDialogEventArgs, whose Refuse
                // answer comes back under Response.
                input["Type"] = 7;
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.FileDialogEvent, explorer.Root, input, out var answer));
                Assert.Equal((int)FDE_OVERWRITE_RESPONSE.FDEOR_REFUSE, answer["Response"]);

                // the properties a folder leaves as they are are not sent
                wanted = FileDialogEventProperties.All;
                Assert.Equal(E_NOTIMPL, explorer.DictionaryCommand(ExplorerClient.GetFileDialogProperties, explorer.Root, new Dictionary<string, object> { ["Type"] = 7 }, out _));
            }
        }

        [Fact]
        public void CommandsAreQueriedByIndexAndRunWithTheirInput()
        {
            object input = null;
            _server.Setup = folder =>
            {
                folder.CommandQueryStatus += (sender, e) =>
                {
                    // The handler marks command 22 supported and enabled, which is 3 as OLECMDF
                    // bits, and leaves other ids unset.
                    e.SetFlags(22, OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                    e.CommandText = "Refresh";
                    e.HResult = 0;
                };
                folder.CommandExec += (sender, e) =>
                {
                    input = e.Input;
                    e.Output = "refreshed " + e.Id;
                    e.HResult = 0;
                };
            };
            using (var explorer = Connect())
            {
                // Ids are read at indexes 0 and 1; CommandId3 comes after a gap at index 2 and
                // gets no answer.
                var query = new Dictionary<string, object> { ["CommandGroup"] = Guid.Empty, ["CommandId0"] = 99, ["CommandId1"] = 22, ["CommandId3"] = 5 };
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.QueryStatus, explorer.Root, query, out var status));
                // Command 99 gets type 0 and command 22 gets 3, followed by the handler's text and
                // its text type.
                Assert.Equal(new[] { "CommandType0", "CommandType1", "CommandText", "CommandTextType" }, status.Keys);
                Assert.Equal(new object[] { 0, 3, "Refresh", 1 }, status.Values);

                // CommandInput is a list of key/value pairs, and the handler sees it as a
                // dictionary (checked at 332).
                var exec = new Dictionary<string, object> { ["CommandId"] = 22, ["CommandInput"] = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("Mode", 2) } };
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.Exec, explorer.Root, exec, out var output));
                Assert.Equal("refreshed 22", output["CommandOutput"]);
                Assert.Equal(2, ((IDictionary<string, object>)input)["Mode"]);

                // a file is no command target
                Assert.Equal(E_NOTIMPL, explorer.DictionaryCommand(ExplorerClient.Exec, explorer.Parse("a.txt"), exec, out _));
            }
        }

        [Fact]
        public void UriIsTheFolderOrTheSelectedItemsAndRefreshReachesTheFolder()
        {
            var refreshed = 0;
            _server.Setup = folder => folder.Refresh += (sender, e) => refreshed++;
            using (var explorer = Connect())
            {
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.GetUri, explorer.Root, null, out var uri));
                // With no selection, the URI is the folder's own file URI.
                Assert.Equal(new Uri(_directory).ToString(), uri["Uri"]);
                // DataObjects holds id lists of selected items; with a.txt selected, the URI is
                // that file's URI.
                var selection = new Dictionary<string, object> { ["DataObjects"] = new object[] { ExplorerClient.IdList(explorer.Parse("a.txt")) } };
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.GetUri, explorer.Root, selection, out uri));
                Assert.Equal(new Uri(Path.Combine(_directory, "a.txt")).ToString(), uri["Uri"]);

                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.Refresh, explorer.Root, null, out _));
                Assert.Equal(1, refreshed);
                // answered S_OK even for a file, which has no view to refresh
                Assert.Equal(0, explorer.DictionaryCommand(ExplorerClient.Refresh, explorer.Parse("a.txt"), null, out _));
                Assert.Equal(1, refreshed);
            }
        }

        /// <summary>
        /// Lower-case, two-digit hex of the UTF-8 bytes; "a.txt" and "z.txt" are the same length,
        /// so a swap keeps the id list text the same length.
        /// </summary>
        private static string Hex(string name) => string.Concat(Encoding.UTF8.GetBytes(name).Select(b => b.ToString("x2")));

        /// <summary>
        /// Serves one directory, rebuilding the root folder on each GetRootFolder call.
        /// </summary>
        private sealed class DirectoryServer : ShellFolderServer
        {
            private readonly string _path;

            public DirectoryServer(string path) => _path = path;

            /// <summary>Called on the root folder as the server makes it.</summary>
            public Action<DirectoryRootFolder> Setup { get; set; }

            public DirectoryRootFolder Root { get; private set; }

            /// <summary>
            /// Setup runs on every new root before it is returned, so a test's handlers and
            /// properties are in place before the client uses the folder.
            /// </summary>
            protected override RootShellFolder GetRootFolder(ShellItemIdList idList)
            {
                Root = new DirectoryRootFolder(idList, _path);
                Setup?.Invoke(Root);
                return Root;
            }
        }

        private sealed class DirectoryRootFolder : RootShellFolder
        {
            public DirectoryRootFolder(ShellItemIdList idList, string path) : base(idList) => FileSystemPath = path;

            public InformationBar Bar { get; set; }

            /// <summary>The content its files give, when set.</summary>
            public Func<ShellContent> Content { get; set; }

            /// <summary>
            /// Items become ContentItem only while Content is set; otherwise the base class makes
            /// the usual file system items.
            /// </summary>
            protected override ShellItem CreateFileSystemItem(ShellItemId id, string path) => Content == null ? base.CreateFileSystemItem(id, path) : new ContentItem(this, id, path);

            public List<(Guid, string, int)> Chosen { get; } = new List<(Guid, string, int)>();

            /// <summary>
            /// A null or whitespace message is answered E_NOTIMPL, as the test at 229 shows.
            /// </summary>
            protected override InformationBar GetInformationBar() => Bar;

            /// <summary>
            /// One menu item whose text is "&amp;Open " followed by the trimmed message.
            /// </summary>
            protected override void CreateInformationBarMenu(InformationBar bar, ShellMenu menu) => menu.Items.Add(new ShellMenuItem(menu, "&Open " + bar.Message));

            protected override void HandleInformationBarMenu(InformationBar bar, IntPtr hwndOwner, int id) => Chosen.Add((bar.Guid, bar.Message, id));
        }

        private sealed class ContentItem : ShellItem
        {
            private readonly DirectoryRootFolder _root;

            public ContentItem(DirectoryRootFolder root, ShellItemId id, string path) : base(root, id, path) => _root = root;

            /// <summary>
            /// Each call runs the root's Content delegate again, so every stream can get new
            /// content.
            /// </summary>
            public override ShellContent GetContent() => _root.Content();
        }
    }
}
