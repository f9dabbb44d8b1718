/*
 * Checks how a folder server resolves shell item id lists against the root folder it builds
 * through GetRootFolder, and how it answers repeat lookups from its cache. The nested Folder
 * counts its enumerations, so the test can prove that later lookups of an equal id list did not
 * enumerate again. Server exposes the protected GetItem and GetFolder lookups and the cache
 * switch. The root id list is made from a raw payload, not a server key id, so the server must
 * accept it as the proxy's root prefix.
 */
using System.Collections.Generic;
using System.Linq;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ShellFolderServerTests
    {
        private sealed class Folder : RootShellFolder
        {
            /// <summary>
            /// Because EnumItems is an iterator, this counter goes up when an enumeration actually
            /// starts, not when EnumItems is called; the test compares it before and after the
            /// cached lookups.
            /// </summary>
            public int Enumerations;

            public Folder(ShellItemIdList idList) : base(idList)
            {
                DisplayName = "Root";
            }

            /// <summary>
            /// Yields a subfolder with string key "sub" and a plain item with integer key 42. The
            /// lookups below match against these two keys only, so key 7 finds nothing and key 42
            /// is not a folder.
            /// </summary>
            public override IEnumerable<ShellItem> EnumItems(SHCONTF options)
            {
                Enumerations++;
                yield return new ShellFolder(this, new KeyShellItemId("sub"));
                yield return new ShellItem(this, new KeyShellItemId(42));
            }
        }

        private sealed class Server : ShellFolderServer
        {
            public Folder Root;

            /// <summary>
            /// Keeps the root the server builds, so the test can check parent identity and that the
            /// cached root is returned.
            /// </summary>
            protected override RootShellFolder GetRootFolder(ShellItemIdList idList) => Root = new Folder(idList);

            public ShellItem Item(ShellItemIdList idList) => GetItem(idList);

            public ShellFolder FolderOf(ShellItemIdList idList) => GetFolder(idList);

            /// <summary>
            /// Write-only switch for the protected cache flag; turning it off makes the last lookup
            /// build a new item.
            /// </summary>
            public bool Caching { set => IsCacheEnabled = value; }
        }

        [Fact]
        public void ItemsAreFoundFromTheRootOnceThenFromTheCache()
        {
            TestHost.Ensure();
            // the proxy's root id is not one of the server's ids
            var rootIdList = new ShellItemIdList(ShellItemId.FromPayload(new byte[] { 1, 2, 3, 4, 5, 6 }));
            using (var server = new Server())
            {
                // The list is the root prefix plus key 42; the result's last id is that key, and
                // its parent is the root the server created.
                var item = server.Item(new ShellItemIdList(rootIdList, new KeyShellItemId(42)));
                Assert.Equal(42, ((KeyShellItemId)item.IdList.Last).Value);
                Assert.Same(server.Root, item.Parent);
                Assert.Same(server, server.Root.FolderServer);
                var enumerations = server.Root.Enumerations;

                // an equal id list built anew finds the cached item
                Assert.Same(item, server.Item(ShellItemIdList.FromPointer(new ShellItemIdList(rootIdList, new KeyShellItemId(42)).CopyToPointer(), int.MaxValue, true)));
                // A cloned root list also resolves to the same root folder object.
                Assert.Same(server.Root, server.FolderOf(rootIdList.Clone()));
                // An unchanged enumeration count proves that both lookups above were answered from
                // the cache.
                Assert.Equal(enumerations, server.Root.Enumerations);

                var sub = new ShellItemIdList(rootIdList, new KeyShellItemId("sub"));
                Assert.IsType<ShellFolder>(server.FolderOf(sub));
                // Key 42 names a plain item, not a folder, so asking for a folder gives null.
                Assert.Null(server.FolderOf(new ShellItemIdList(rootIdList, new KeyShellItemId(42))));
                Assert.Null(server.Item(new ShellItemIdList(rootIdList, new KeyShellItemId(7))));

                server.Caching = false;
                // With caching off, the same list yields a new item instance.
                Assert.NotSame(item, server.Item(new ShellItemIdList(rootIdList, new KeyShellItemId(42))));
            }
        }
    }
}
