/*
 * Exercises shell links against a temporary directory that each test creates and Dispose deletes.
 * A folder shortcut is set up through its native link object, saved into a folder, loaded and
 * removed. A .lnk placed in the Send To known folder must appear in SendMenuTarget.GetAll, and
 * invoking its Send To menu verb must copy a file into the link's target. The default context menu
 * must run the Delete verb that a popup-menu callback chooses. IShellLinkW is declared locally
 * with only the slots up to SetPath, so the order of its placeholder methods decides which vtable
 * slot each call reaches.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using StandIns;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using Menu = ValviVan.Core.WindowsShell.Menu;
using Xunit;
using IPersistFile = System.Runtime.InteropServices.ComTypes.IPersistFile;

namespace ValviVan.Core.Tests
{
    public class ShellLinkTests : IDisposable
    {
        private static readonly Guid CLSID_ShellLink = new Guid("00021401-0000-0000-c000-000000000046");
        private static readonly Guid CLSID_SendToMenu = new Guid("7ba4c740-9e81-11cf-99d3-00aa004ae837");
        /// <summary>
        /// The name is unique per instance, and xUnit creates a new instance for each test, so
        /// tests do not share files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "vvlink-" + Guid.NewGuid().ToString("N"));

        // IShellLinkW as a library user declares it: the slots up to SetPath, the two used typed
        [ComImport, Guid("000214f9-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            [PreserveSig]
            int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
            /// <summary>
            /// Placeholder methods keep the vtable slots in order so that SetPath reaches its
            /// proper slot; they are not called here.
            /// </summary>
            void GetIDList(); void SetIDList(); void GetDescription(); void SetDescription(); void GetWorkingDirectory(); void SetWorkingDirectory();
            void GetArguments(); void SetArguments(); void GetHotkey(); void SetHotkey(); void GetShowCmd(); void SetShowCmd();
            void GetIconLocation(); void SetIconLocation(); void SetRelativePath(); void Resolve();
            [PreserveSig]
            int SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        public ShellLinkTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_root, "target"));
        }

        /// <summary>
        /// Recursively deletes the temporary tree after each test.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Reads a link's target through GetPath and fails the test if the HRESULT is not zero.
        /// </summary>
        private static string PathOf(object link)
        {
            var path = new StringBuilder(260);
            Assert.Equal(0, ((IShellLinkW)link).GetPath(path, path.Capacity, IntPtr.Zero, 0));
            return path.ToString();
        }

        [Fact]
        public void CreatesLoadsAndRemovesAFolderShortcut()
        {
            var target = Path.Combine(_root, "target");
            var folder = Path.Combine(_root, "shortcut");
            var shortcut = new FolderShortcut();
            // The target is set on the native object, which is then saved through IPersistFile as
            // a folder.
            Assert.Equal(0, ((IShellLinkW)shortcut.NativeObject).SetPath(target));
            ((IPersistFile)shortcut.NativeObject).Save(folder, true);

            // Saving writes a desktop.ini that names the folder shortcut class, and loading the
            // folder gives back the same target path.
            Assert.Contains("CLSID2={0AFACED1-E828-11D1-9187-B532F1E9575D}", File.ReadAllLines(Path.Combine(folder, "desktop.ini")));
            Assert.Equal(target, PathOf(FolderShortcut.Load(folder).NativeObject));

            // Removing deletes the inner target.lnk and rewrites desktop.ini to the two lines
            // shown; after that, Load with false returns null instead of throwing.
            Assert.Equal(0, FolderShortcut.Remove(folder));
            Assert.False(File.Exists(Path.Combine(folder, "target.lnk")));
            Assert.Equal(new[] { "[.ShellClassInfo]", "Flags=2" }, File.ReadAllLines(Path.Combine(folder, "desktop.ini")));
            Assert.Null(FolderShortcut.Load(folder, false));

            // the settings of a folder that does not exist cannot be written
            var missing = Path.Combine(_root, "missing");
            // With false, the failure comes back as a non-zero HRESULT; without it, the same
            // failure throws Win32Exception.
            Assert.Equal(unchecked((int)0x80070003), FolderShortcut.Remove(missing, false));
            Assert.Throws<Win32Exception>(() => FolderShortcut.Remove(missing));
        }

        [Fact]
        public void SendToListsALinkAndSendsToItsTarget()
        {
            var target = Path.Combine(_root, "target");
            // A unique name keeps this link apart from other entries in the Send To folder that
            // GetAll also lists.
            var name = "VV Backup " + Guid.NewGuid().ToString("N");
            var file = Path.Combine(KnownFolder.Get(FOLDERID.FOLDERID_SendTo).ParsingName, name + ".lnk");
            var link = ShellUtilities.CreateInstance(CLSID_ShellLink, typeof(IShellLinkW).GUID);
            Assert.Equal(0, ((IShellLinkW)link).SetPath(target));
            ((IPersistFile)link).Save(file, true);
            try
            {
                // Single fails if the link is missing or listed twice. A link entry is not a
                // SendMenuFile, and its display name is the file name without .lnk.
                var listed = SendMenuTarget.GetAll().Single(t => t.FilePath == file);
                Assert.IsNotType<SendMenuFile>(listed);
                Assert.Equal(name, listed.DisplayName);
                Assert.Equal(target, PathOf(listed.Shortcut.NativeObject));

                var item = Path.Combine(_root, "a.txt");
                File.WriteAllText(item, "x");
                Menu menu;
                using (var form = new Form())
                {
                    // The form only lends a window handle while the menu is created and extracted.
                    Assert.Equal(0, Menu.CreateContextMenu(CLSID_SendToMenu, Item.FromParsingName(item), out menu, new ContextMenuOptions { Hwnd = form.Handle, ExtractMenu = true, InvokeCommandShow = 0 }));
                }
                // The extracted menu has one top item, Send to. Invoking the entry whose text is
                // the link's name copies a.txt into the target folder.
                Assert.Equal("Send to", menu.Items.Single().DisplayText);
                Assert.Equal(0, menu.Invoke(new MenuInvokeOptions { Verb = menu.AllItems.Single(i => i.DisplayText == name).Verb }));
                Assert.Equal("x", File.ReadAllText(Path.Combine(target, "a.txt")));
            }
            finally
            {
                // The link sits in the shared Send To folder, so it is removed even when an
                // assertion fails.
                File.Delete(file);
            }
        }

        [Fact]
        public void DefaultContextMenuRunsTheChosenVerb()
        {
            var path = Path.Combine(_root, "a.txt");
            File.WriteAllText(path, "x");

            // When the menu pops up, the callback picks the entry labelled Delete; it is reset in
            // finally so later tests do not inherit it.
            User32PopupMenus.Person = menu => User32PopupMenus.ChooseByText(menu, "Delete");
            try
            {
                using (var form = new Form())
                {
                    Assert.Equal(0, Menu.CreateDefaultContextMenu(Item.FromParsingName(path), new ContextMenuOptions { Hwnd = form.Handle }));
                }
            }
            finally
            {
                User32PopupMenus.Person = null;
            }
            // The chosen verb ran, so the file is gone.
            Assert.False(File.Exists(path));
        }
    }
}
