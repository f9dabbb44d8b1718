using System;
using System.IO;
using System.Linq;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ShellNamespaceTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "vvshell-" + Guid.NewGuid().ToString("N"));

        public ShellNamespaceTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_root, "sub"));
            File.WriteAllText(Path.Combine(_root, "a.txt"), "hello");
        }

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void ResolvesAFolderAndReadsItsChildrenPropertiesAndContent()
        {
            var folder = Assert.IsType<Folder>(Item.FromParsingName(_root));

            var children = folder.Children.ToList();
            Assert.Equal(new[] { "sub", "a.txt" }, children.Select(c => c.SIGDN_NORMALDISPLAY));
            Assert.IsType<Folder>(children[0]);
            var file = children[1];
            Assert.Equal(1, file.Index);
            Assert.Equal(5L, file.Size);
            Assert.Equal(Path.Combine(_root, "a.txt"), file.SIGDN_FILESYSPATH);
            Assert.Equal(_root, file.ParentItem.SIGDN_DESKTOPABSOLUTEPARSING);
            using (var reader = new StreamReader(file.OpenRead()))
            {
                Assert.Equal("hello", reader.ReadToEnd());
            }

            Assert.Equal(file.SIGDN_FILESYSPATH, Item.FromIDList(file.IdList).SIGDN_FILESYSPATH);
            var core = folder.CoreShellFolder;
            Assert.Equal(new[] { "sub", "a.txt" }, core.EnumObjects().Select(id => core.GetDisplayNameOf(id)));
        }
    }
}
