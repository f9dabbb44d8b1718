/*
 * Exercises the shell namespace wrappers against a temporary folder holding a subfolder "sub" and
 * a five-byte file "a.txt". xUnit builds a new instance for each test, so the constructor gives
 * every test a fresh folder and Dispose removes it. The tests cover resolving items by path and by
 * id list, listing children, reading and writing content, parsing and comparing relative ids,
 * renaming, known folders, and the two error modes for a missing item: throwing or returning null.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ShellNamespaceTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps tests that run side by side out of each other's
        /// folders.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "vvshell-" + Guid.NewGuid().ToString("N"));

        public ShellNamespaceTests()
        {
            // This is called before any shell item is created, in every test.
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_root, "sub"));
            File.WriteAllText(Path.Combine(_root, "a.txt"), "hello");
        }

        /// <summary>
        /// The delete is recursive, so it also removes the files that tests rename or write.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void ResolvesAFolderAndReadsItsChildrenPropertiesAndContent()
        {
            var folder = Assert.IsType<Folder>(Item.FromParsingName(_root));

            var children = folder.Children.ToList();
            // Folders are listed before files. The Index and ParentItem checks on children[1]
            // below rely on this order.
            Assert.Equal(new[] { "sub", "a.txt" }, children.Select(c => c.SIGDN_NORMALDISPLAY));
            Assert.IsType<Folder>(children[0]);
            var file = children[1];
            Assert.Equal(1, file.Index);
            // Five bytes, the length of "hello".
            Assert.Equal(5L, file.Size);
            Assert.Equal(Path.Combine(_root, "a.txt"), file.SIGDN_FILESYSPATH);
            Assert.Equal(_root, file.ParentItem.SIGDN_DESKTOPABSOLUTEPARSING);
            using (var reader = new StreamReader(file.OpenRead()))
            {
                Assert.Equal("hello", reader.ReadToEnd());
            }
            // The write starts at offset 0 and does not truncate: one byte 'j' turns "hello" into
            // "jello".
            using (var writer = file.OpenWrite())
            {
                writer.WriteByte((byte)'j');
            }
            Assert.Equal("jello", File.ReadAllText(file.SIGDN_FILESYSPATH));

            // The absolute id list round-trips to the same file system path.
            Assert.Equal(file.SIGDN_FILESYSPATH, Item.FromIDList(file.IdList).SIGDN_FILESYSPATH);
            Assert.Equal(new[] { "a.txt" }, folder.EnumerateChildren(SHCONTF.SHCONTF_NONFOLDERS).Select(c => c.SIGDN_NORMALDISPLAY));
            var core = folder.CoreShellFolder;
            // The core folder enumerates relative ids in the same folders-first order as Children.
            Assert.Equal(new[] { "sub", "a.txt" }, core.EnumObjects().Select(id => core.GetDisplayNameOf(id)));
            Assert.Equal(_root, core.Item.SIGDN_FILESYSPATH);
        }
    

        [Fact]
        public void AnItemsPropertiesAsADictionaryHoldOnlyTheKeysSet()
        {
            var properties = Item.FromParsingName(Path.Combine(_root, "a.txt")).GetPropertiesAsDictionary();

            Assert.True(properties.ContainsKey(WindowsPropertySystem.System.Size));
            Assert.False(properties.ContainsKey(WindowsPropertySystem.System.Title) || properties.TryGetValue(WindowsPropertySystem.System.Title, out _));
            Assert.True(properties.Remove(WindowsPropertySystem.System.Size));
            Assert.False(properties.ContainsKey(WindowsPropertySystem.System.Size));
        }

        [Fact]
        public void KnownFoldersResolveToTheirItems()
        {
            Assert.Equal("Desktop", KnownFolder.Desktop.Name);
            Assert.Equal(0, Folder.Desktop.IdList.IdCount); // the namespace root

            var sendTo = KnownFolder.Get(FOLDERID.FOLDERID_SendTo);
            Assert.Equal("SendTo", sendTo.Name);
            Assert.Equal(sendTo.ParsingName, sendTo.ToFolder().SIGDN_FILESYSPATH);
        }

        [Fact]
        public void FolderParsesComparesAndRenamesItsChildren()
        {
            var folder = (Folder)Item.FromParsingName(_root);

            // The attributes are passed in as the set being asked about and come back holding only
            // those that apply. For a file that is STREAM without FOLDER.
            var attributes = SFGAO.SFGAO_FOLDER | SFGAO.SFGAO_STREAM;
            Assert.Equal(0, folder.ParseDisplayName(IntPtr.Zero, null, "a.txt", out int _, out ShellItemIdList file, ref attributes));
            Assert.Equal(SFGAO.SFGAO_STREAM, attributes);
            folder.ParseDisplayName("sub", out ShellItemIdList sub);
            // "sub" sorts before "a.txt" even though it comes after it alphabetically, because
            // folders rank before files.
            Assert.True(folder.CompareRelativeIdLists(sub, file) < 0); // folders first
            Assert.True(folder.CompareRelativeIdLists(file, sub) > 0);
            Assert.Equal(0, folder.CompareRelativeIdLists(file, file));

            // SetNameOf returns the id under the new name, and the display name is read from that
            // returned id.
            var renamed = folder.CoreShellFolder.SetNameOf(file, "b.txt");
            Assert.Equal("b.txt", folder.CoreShellFolder.GetDisplayNameOf(renamed));
            Assert.True(File.Exists(Path.Combine(_root, "b.txt")));
        }

        [Fact]
        public void AMissingItemThrowsOrGivesNull()
        {
            var missing = Path.Combine(_root, "missing");

            // The throwing form surfaces the code as the Win32Exception's NativeErrorCode.
            Assert.Equal(unchecked((int)0x80070002), Assert.Throws<Win32Exception>(() => Item.FromParsingName(missing)).NativeErrorCode);
            Assert.Null(Item.FromParsingName(missing, throwOnError: false));
            // With throwOnError off, ParseDisplayName returns the same code and leaves the out id
            // null.
            Assert.Equal(unchecked((int)0x80070002), ((Folder)Item.FromParsingName(_root)).ParseDisplayName("missing", out ShellItemIdList none, throwOnError: false));
            Assert.Null(none);
        }
    }
}
