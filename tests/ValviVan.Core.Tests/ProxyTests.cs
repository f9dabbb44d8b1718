/*
 * Checks proxy handling on the proxy file found next to the library. It covers discovery and the
 * settings read from that file, registering and unregistering per user or per machine, and
 * showing, hiding and pinning the folder. It also patches a copy with another id, name, icon and
 * ProgId, and checks that bad input is refused. Tests in this collection run one at a time, and
 * each gets its own temporary folder, which Dispose deletes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using ValviVan.Core.Client;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    /// <summary>The proxy's registration and settings are the process's and the registry's: one test at a time.</summary>
    [CollectionDefinition(nameof(ProxyTests))]
    public class ProxyCollection
    {
    }

    /// <summary>
    /// Proxy management on the proxy stand-in's file (the product's generic proxy): discovery, settings,
    /// registration, the folder's place in Explorer, per-application copies and the resources of PE files.
    /// </summary>
    [Collection(nameof(ProxyTests))]
    public sealed class ProxyTests : IDisposable
    {
        /// <summary>
        /// Id of the proxy file as shipped; patched copies must no longer contain it.
        /// </summary>
        private static readonly Guid SourceProxyId = new Guid("479f4170-8d80-4bb1-8f3a-374abb272c2e");
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "ProxyTests-" + Guid.NewGuid().ToString("N"));

        public ProxyTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(_directory);
        }

        public void Dispose() => Directory.Delete(_directory, true);

        /// <summary>
        /// The folder holding the library assembly, where the proxy file is discovered.
        /// </summary>
        private static string FolderPath => Path.GetDirectoryName(typeof(NativeProxy).Assembly.Location);

        [Fact]
        public void DiscoversTheProxyAndReadsItsSettings()
        {
            // the folder's other PE files (the library, these tests) carry no proxy id
            var found = NativeProxy.All.Where(p => Path.GetDirectoryName(p.DllPath) == FolderPath).ToList();
            // Exactly one proxy lies in that folder, and it is the same instance
            // NativeProxy.Default returns.
            var proxy = Assert.Single(found);
            Assert.Same(proxy, NativeProxy.Default);
            Assert.Equal(NativeProxy.CurrentProcessArchitecture, proxy.Architecture);
            Assert.Equal(SourceProxyId, proxy.Id);
            // The folder class id comes from the proxy id in the same way that Patcher derives it.
            Assert.Equal(new Patcher(new ProxyCharacteristics(proxy.Id)).FolderClassId, proxy.FolderId);
            Assert.Equal("ValviVan Example", proxy.DisplayName);
            Assert.Equal("Desktop", proxy.Location);
            Assert.Equal((SFGAO)0xA0C00108, proxy.Attributes); // HASSUBFOLDER: the high bit set
            Assert.False(proxy.LicenseDataIsValid);
            // With no valid license data, asking for the registered company throws.
            Assert.Throws<InvalidOperationException>(() => proxy.LicenseRegisteredCompany);
            Assert.Equal(new Size(16, 16), Assert.Single(proxy.Icons).Size);
            Assert.Equal(proxy.DllPath, proxy.GetDiagnostics()["DllPath"]);
        }

        [Theory]
        [InlineData(RegistrationMode.User)]
        [InlineData(RegistrationMode.Machine)]
        public void RegistersShowsHidesAndPinsTheFolder(RegistrationMode mode)
        {
            var proxy = NativeProxy.Default;
            var folder = proxy.FolderId;
            // Registers with a server start command line, which the proxy then reports back
            // through ServerStart.
            proxy.Register(new ShellFolderRegistration(mode) { ServerStart = new ServerStart { CommandLine = "example.exe", Show = SW.SW_SHOW } });
            try
            {
                // Per-user registration is read under HKCU Software\Classes\CLSID, per-machine
                // registration through HKEY_CLASSES_ROOT\CLSID.
                var classes = mode == RegistrationMode.User ? Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID") : Registry.ClassesRoot.OpenSubKey("CLSID");
                using (var server = classes.OpenSubKey(folder.ToString("B") + @"\InprocServer32"))
                {
                    // The InprocServer32 default value must be the proxy's path; a missing key
                    // reads as null and fails.
                    Assert.Equal(proxy.DllPath, server?.GetValue(null));
                }
                Assert.Equal("example.exe", proxy.ServerStart.CommandLine);
                Assert.Equal(SW.SW_SHOW, proxy.ServerStart.Show);

                // registration shows the folder in its location; showing it again keeps it
                ShellFolderRegistration.Show(folder, proxy.Location, mode);
                Assert.True(ShellFolderRegistration.IsShown(folder, proxy.Location, mode));
                ShellFolderRegistration.Hide(folder, proxy.Location, mode);
                Assert.False(ShellFolderRegistration.IsShown(folder, proxy.Location, mode));
                // Toggle returns the state it leaves: the hidden folder becomes shown, then hidden
                // again.
                Assert.True(ShellFolderRegistration.Toggle(folder, proxy.Location, mode));
                Assert.False(ShellFolderRegistration.Toggle(folder, proxy.Location, mode));

                // Registration also pins the folder to the navigation tree; unpinning it here
                // returns true.
                Assert.True(ShellFolderRegistration.GetIsPinnedToNameSpaceTree(folder, mode));
                Assert.True(ShellFolderRegistration.SetIsPinnedToNameSpaceTree(folder, false, mode));
                Assert.False(ShellFolderRegistration.GetIsPinnedToNameSpaceTree(folder, mode));
            }
            finally
            {
                // In finally so the cleanup runs even when an assert fails: registering with
                // RegistrationMode.None and an empty ServerStart replaces the settings stored
                // above, then Unregister removes the mode's registration.
                proxy.Register(new ShellFolderRegistration(RegistrationMode.None) { ServerStart = new ServerStart() });
                proxy.Unregister(mode);
            }
            // Once unregistered, the pinned state reads as null and the folder is not shown.
            Assert.Null(ShellFolderRegistration.GetIsPinnedToNameSpaceTree(folder, mode));
            Assert.False(ShellFolderRegistration.IsShown(folder, proxy.Location, mode));
        }

        [Fact]
        public void AFolderIsNotShownWhereTheLocationHasNoNameSpace()
        {
            var folder = Guid.NewGuid();
            // A location with no namespace key makes Toggle return false without creating the key.
            Assert.False(ShellFolderRegistration.Toggle(folder, "NoSuchLocation"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\NoSuchLocation"));
            // An unregistered folder has no pinned state to set, which gives null; a null location
            // throws.
            Assert.Null(ShellFolderRegistration.SetIsPinnedToNameSpaceTree(folder, true));
            Assert.Throws<ArgumentNullException>(() => ShellFolderRegistration.IsShown(folder, null));
        }

        [Fact]
        public void PatcherMakesACopyWithTheApplicationsIdsStringsAndIcon()
        {
            // Copies the proxy under its own file name, which carries the architecture that
            // CreateProxy requires of a source name.
            var source = Path.Combine(_directory, Path.GetFileName(NativeProxy.Default.DllPath));
            File.Copy(NativeProxy.Default.DllPath, source);
            // an id sorting after the source's, so that the copy added below does not become the default proxy
            var id = new Guid("f0e1d2c3-b4a5-9687-7869-5a4b3c2d1e0f");
            var name = "A display name longer than the source's, so that the resources grow";
            // A 32 by 32 bitmap, painted red below; the copy's icon must then read red at (8, 8).
            var patcher = new Patcher(new ProxyCharacteristics(id) { DisplayName = name, IconBitmap = new Bitmap(32, 32) });
            using (var graphics = Graphics.FromImage(patcher.ProxyCharacteristics.IconBitmap))
            {
                graphics.Clear(Color.Red);
            }

            // CreateProxy writes the patched copy next to the source as
            // ValviVan.<id>.<architecture>.dll.
            patcher.CreateProxy(source);

            var target = Path.Combine(_directory, "ValviVan." + id.ToString("N") + "." + NativeProxy.CurrentProcessArchitecture + ".dll");
            var bytes = File.ReadAllBytes(target);
            Assert.True(Contains(bytes, patcher.FolderClassId.ToByteArray()));
            Assert.True(Contains(bytes, patcher.InterfaceId.ToByteArray()));
            // The patched copy carries the derived folder and interface ids and the new name, and
            // none of the source's id.
            Assert.False(Contains(bytes, SourceProxyId.ToByteArray()));
            Assert.True(Contains(bytes, Encoding.Unicode.GetBytes(name)));
            Assert.Equal(id, NativeProxy.AddProxy(target).Id);
            Assert.Equal(Color.Red.ToArgb(), IconUtilities.LoadIcons(target).Single().GetPixel(8, 8).ToArgb());
            System.Reflection.AssemblyName.GetAssemblyName(target); // still an image the runtime reads
            Assert.Equal(File.ReadAllBytes(NativeProxy.Default.DllPath), File.ReadAllBytes(source));

            // patched again after discovery read it, the copy has the new ProgId; each proxy loaded keeps its own settings
            new Patcher(new ProxyCharacteristics(id) { ProgId = "Second.ProgId" }).CreateProxy(source);
            var copy = NativeProxy.AddProxy(target);
            Assert.Equal("Second.ProgId", copy.ProgId);
            Assert.Equal("ValviVan.Example", NativeProxy.Default.ProgId);
            Assert.Equal(target, copy.GetDiagnostics()["DllPath"]);
        }

        [Fact]
        public void PatcherRefusesAnEmptyIdAndASourceNameWithoutArchitecture()
        {
            // An empty id is refused when the Patcher is made, a source name without architecture
            // only when CreateProxy runs.
            Assert.Throws<ArgumentException>(() => new Patcher(new ProxyCharacteristics(Guid.Empty)));
            var source = Path.Combine(_directory, "proxy.dll");
            File.Copy(NativeProxy.Default.DllPath, source);
            Assert.Throws<NotSupportedException>(() => new Patcher(new ProxyCharacteristics(Guid.NewGuid())).CreateProxy(source));
        }

        [Fact]
        public void AddProxyRefusesFilesThatAreNotProxies()
        {
            var text = Path.Combine(_directory, "text.dll");
            File.WriteAllText(text, new string('x', 4096));
            // A plain text file and a PE file with no proxy id fail with different codes in the
            // message.
            Assert.Contains("SHB0031", Assert.Throws<ValviVanException>(() => NativeProxy.AddProxy(text)).Message);
            Assert.Contains("SHB0032", Assert.Throws<ValviVanException>(() => NativeProxy.AddProxy(typeof(NativeProxy).Assembly.Location)).Message);
        }

        private static bool Contains(byte[] bytes, byte[] pattern)
        {
            // Tries the pattern at each offset from 0 to bytes.Length - pattern.Length; a pattern
            // longer than bytes gives false.
            for (var i = 0; i + pattern.Length <= bytes.Length; i++)
            {
                if (bytes.Skip(i).Take(pattern.Length).SequenceEqual(pattern))
                    return true;
            }
            return false;
        }
    }
}
