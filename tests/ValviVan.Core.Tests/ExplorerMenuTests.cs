/*
 * Exercises the shell wrappers for an item's context menu, the New menu and Send To targets
 * against a scratch folder under the temp path. Each test instance makes its own uniquely named
 * folder in the constructor and deletes it recursively in Dispose, so files left by one test never
 * reach another. The Send To test registers a target for the current user and then for the
 * machine, undoing each registration before asserting that it is gone.
 */
using System;
using System.IO;
using System.Linq;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ExplorerMenuTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in "N" form (32 hex digits, no dashes) makes the folder name unique, and
        /// xUnit builds a new instance for each test.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "vvmenu-" + Guid.NewGuid().ToString("N"));

        public ExplorerMenuTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(_root);
        }

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void ReadsAnItemsContextMenuAndInvokesAVerb()
        {
            var path = Path.Combine(_root, "a.txt");
            File.WriteAllText(path, "x");

            var menu = Item.FromParsingName(path).GetContextMenu();

            // The null in the middle is an entry with neither text nor verb, lying between Open
            // and Delete; both sequences are compared in menu order.
            Assert.Equal(new[] { "Open", null, "Delete" }, menu.Items.Select(i => i.DisplayText));
            Assert.Equal(new[] { "open", null, "delete" }, menu.Items.Select(i => i.Verb));
            Assert.Equal(0, menu.Invoke(new MenuInvokeOptions { Verb = "delete" }));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void CreatesANewItemThroughTheNewMenu()
        {
            // A "New folder" already exists, so the created folder has to take the next free name
            // with the " (2)" suffix, and the returned path is checked against that.
            Directory.CreateDirectory(Path.Combine(_root, "New folder"));

            var created = Menu.CreateNewItem("NewFolder", new CreateNewItemOptions { TargetPath = _root });

            Assert.Equal(Path.Combine(_root, "New folder (2)"), created);
            Assert.True(Directory.Exists(created));
        }
    

        [Fact]
        public void RegistersASendToTarget()
        {
            // A random display name and CLSID keep this registration apart from any earlier one;
            // the extension is the one looked up under SOFTWARE\Classes below.
            var target = new SendMenuFile("VV Target " + Guid.NewGuid().ToString("N")) { Clsid = Guid.NewGuid(), FileExtension = ".vvsendto" };

            target.Register();
            try
            {
                Assert.Equal(Path.Combine(KnownFolder.Get(FOLDERID.FOLDERID_SendTo).ParsingName, target.FileName), target.FilePath);
                var listed = Assert.IsType<SendMenuFile>(SendMenuTarget.GetAll().Single(t => t.FilePath == target.FilePath));
                Assert.Equal(target.FileNameWithoutExtension, listed.DisplayName);
            }
            finally
            {
                // Unregister sits in finally, so a failed assertion still undoes the registration.
                target.Unregister();
            }

            // After unregistering, the target's file is gone from the SendTo folder.
            Assert.False(File.Exists(target.FilePath));

            // for the machine, the extension's class is under HKLM\SOFTWARE\Classes as well
            target.Register(Microsoft.Win32.RegistryHive.LocalMachine);
            Assert.NotNull(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\.vvsendto"));
            target.Unregister(Microsoft.Win32.RegistryHive.LocalMachine);
            Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\.vvsendto"));
        }
    }
}
