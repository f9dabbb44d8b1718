/*
 * Takes Explorer's part against shell handlers built on the ThumbnailProvider and PreviewHandler
 * bases: register the class for the current user, create it with CoCreateInstance by its CLSID,
 * query interfaces, call methods by vtable slot through NativeCall.Method, and unregister in
 * finally. IUnknown's three methods fill slots 0 to 2, so slots 3, 4, 5 and 6 are the interface's
 * own methods in declaration order. The last test checks the registry keys ComServer writes for
 * in-process and out-of-process servers. ColorThumbnails and TextPreview are the handlers under
 * test, and each one's fixed COM Guid serves as its CLSID.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using StandIns;
using ValviVan.Core.Handlers;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    // Explorer's side: it makes a registered handler by its CLSID and drives it through its COM interfaces.
    public class HandlerTests : IDisposable
    {

        /// <summary>
        /// This context value asks CoCreateInstance for an in-process server only.
        /// </summary>
        private const int CLSCTX_INPROC_SERVER = 1;
        /// <summary>
        /// The HRESULT CoCreateInstance returns for a CLSID with no registration; the last test
        /// expects it after unregistering.
        /// </summary>
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-c000-000000000046");
        private static readonly Guid IID_IInitializeWithStream = new Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f");
        private static readonly Guid IID_IInitializeWithItem = new Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841");
        private static readonly Guid IID_IThumbnailProvider = new Guid("e357fccd-a995-4576-b01f-234630154e96");
        private static readonly Guid IID_IPreviewHandler = new Guid("8895b1c6-b41f-4c1c-a562-0d564250836f");
        private static readonly Guid IID_IOleWindow = new Guid("00000114-0000-0000-c000-000000000046");
        private static readonly Guid IID_IShellItem = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");
        /// <summary>
        /// GetTempFileName creates an empty file and returns its path; each test writes the content
        /// it needs and Dispose deletes the file.
        /// </summary>
        private readonly string _file = Path.GetTempFileName();

        [DllImport("ole32")]
        private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, int context, ref Guid iid, out IntPtr ppv);

        [DllImport("shell32", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IntPtr ppv);

        public HandlerTests()
        {
            TestHost.Ensure();
        }

        public void Dispose() => File.Delete(_file);

        /// <summary>
        /// The type's Guid attribute is used as the CLSID, so the class must be registered first;
        /// the method asserts success and returns a raw interface pointer for the requested IID.
        /// </summary>
        private static IntPtr Create(Type handler, Guid iid)
        {
            var clsid = handler.GUID;
            int hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out var pv);
            Assert.Equal(0, hr);
            return pv;
        }

        /// <summary>
        /// Asserts that the object supports the interface and returns the new pointer.
        /// </summary>
        private static IntPtr Query(IntPtr unknown, Guid iid)
        {
            Assert.Equal(0, Marshal.QueryInterface(unknown, ref iid, out var pv));
            return pv;
        }

        /// <summary>
        /// Builds the per-user key path relative to HKCU, with the GUID in braced "B" form.
        /// </summary>
        private static string ClsidKey(Type type) => @"Software\Classes\CLSID\" + type.GUID.ToString("B");

        [Fact]
        public void ExplorerMakesARegisteredThumbnailProviderAndGetsItsBitmap()
        {
            File.WriteAllText(_file, "Red");
            new ColorThumbnails().RegisterInProcess(RegistrationMode.User);
            try
            {
                var provider = Create(typeof(ColorThumbnails), IID_IThumbnailProvider);
                // The file has to stay open for as long as the handler may read from the stream;
                // the using declaration closes it at the end of the try block.
                using var file = File.OpenRead(_file); // open while the handler lives
                // HostStream wraps the FileStream as a COM IStream, and this pointer is what
                // Initialize receives.
                var stream = Marshal.GetComInterfaceForObject(new HostStream(file), typeof(System.Runtime.InteropServices.ComTypes.IStream));
                Assert.Equal(0, NativeCall.Method(Query(provider, IID_IInitializeWithStream), 3, stream, IntPtr.Zero)); // Initialize(stream, STGM_READ)

                // The 16 bytes hold the HBITMAP pointer at offset 0 and the alpha type int at
                // offset 8.
                var phbmp = Marshal.AllocHGlobal(16);
                Assert.Equal(0, NativeCall.Method(provider, 3, (IntPtr)48, phbmp, phbmp + 8)); // GetThumbnail(48, &hbmp, &alpha)
                using (var bitmap = Image.FromHbitmap(Marshal.ReadIntPtr(phbmp)))
                {
                    // ColorThumbnails makes a bitmap that is width by width / 2, so a request for
                    // 48 gives 48 by 24, filled with the color the file names.
                    Assert.Equal(new Size(48, 24), bitmap.Size);
                    Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(10, 10).ToArgb());
                }
                Assert.Equal(0, Marshal.ReadInt32(phbmp + 8)); // WTSAT_UNKNOWN
                // A width of 0 reaches GetThumbnailBitmap's null return.
                Assert.Equal(unchecked((int)0x80004005), NativeCall.Method(provider, 3, IntPtr.Zero, phbmp, phbmp + 8)); // no bitmap: E_FAIL
            }
            finally
            {
                new ColorThumbnails().Unregister(RegistrationMode.User);
            }
        }

        [Fact]
        public void ExplorerPreviewsAnItemInItsPane()
        {
            File.WriteAllText(_file, "hello");
            new TextPreview().RegisterInProcess(RegistrationMode.User);
            using (var pane = new Form())
            {
                try
                {
                    var iid = IID_IShellItem;
                    // The shell item for the temp file is what Initialize receives through
                    // IInitializeWithItem.
                    Assert.Equal(0, SHCreateItemFromParsingName(_file, IntPtr.Zero, ref iid, out var item));
                    var handler = Create(typeof(TextPreview), IID_IInitializeWithItem);
                    Assert.Equal(0, NativeCall.Method(handler, 3, item, IntPtr.Zero)); // Initialize(item, STGM_READ)

                    var preview = Query(handler, IID_IPreviewHandler);
                    var rect = Marshal.AllocHGlobal(16);
                    // A RECT is left, top, right, bottom as four ints: 10, 20, 410, 320 is 400
                    // wide and 300 high, the label size expected after DoPreview.
                    Marshal.Copy(new[] { 10, 20, 410, 320 }, 0, rect, 4);
                    Assert.Equal(0, NativeCall.Method(preview, 3, pane.Handle, rect)); // SetWindow(pane, rect)
                    Assert.Equal(0, NativeCall.Method(preview, 5)); // DoPreview
                    var label = (Label)Assert.Single(pane.Controls);
                    Assert.Equal("hello", label.Text);
                    Assert.Equal(new Size(400, 300), label.Size);

                    // The new rect 0, 0, 200, 100 resizes the label to 200 by 100 through SetRect.
                    Marshal.Copy(new[] { 0, 0, 200, 100 }, 0, rect, 4);
                    Assert.Equal(0, NativeCall.Method(preview, 4, rect)); // SetRect
                    Assert.Equal(new Size(200, 100), label.Size);

                    var phwnd = Marshal.AllocHGlobal(8);
                    // GetWindow writes the pane's handle, the parent that SetWindow gave.
                    Assert.Equal(0, NativeCall.Method(Query(handler, IID_IOleWindow), 3, phwnd)); // GetWindow: the pane
                    Assert.Equal(pane.Handle, Marshal.ReadIntPtr(phwnd));
                    Assert.Equal(unchecked((int)0x80070057), NativeCall.Method(Query(handler, IID_IOleWindow), 3, IntPtr.Zero)); // E_INVALIDARG

                    // Unload disposes the label, and disposing a control removes it from its
                    // parent's Controls.
                    Assert.Equal(0, NativeCall.Method(preview, 6)); // Unload
                    Assert.Empty(pane.Controls);
                }
                finally
                {
                    new TextPreview().Unregister(RegistrationMode.User);
                }
            }
        }

        [Fact]
        public void RegistrationWritesOneKindOfServerAndUnregistrationRemovesTheClass()
        {
            var type = typeof(ColorThumbnails);
            // In-process registration writes InprocServer32 with mscoree.dll as its default value,
            // plus the class and assembly names.
            ComServer.RegisterNetFrameworkInprocessComObject(RegistrationMode.User, type);
            using (var key = Registry.CurrentUser.OpenSubKey(ClsidKey(type) + @"\InprocServer32"))
            {
                Assert.Equal("mscoree.dll", key.GetValue(null));
                Assert.Equal(type.FullName, key.GetValue("Class"));
                Assert.Equal(type.Assembly.FullName, key.GetValue("Assembly"));
            }

            var server = Path.Combine(Path.GetTempPath(), "My Server.exe");
            // Registering the same type out of process removes InprocServer32 and writes
            // LocalServer32, whose default value is the executable path in quotes; the quotes keep
            // the space in "My Server.exe" from splitting the path.
            ComServer.RegisterOutOfProcessComObject(RegistrationMode.User, type, server);
            Assert.Null(Registry.CurrentUser.OpenSubKey(ClsidKey(type) + @"\InprocServer32"));
            using (var key = Registry.CurrentUser.OpenSubKey(ClsidKey(type) + @"\LocalServer32"))
            {
                Assert.Equal("\"" + server + "\"", key.GetValue(null));
            }
            // A .dll path given as the out-of-process server and RegistrationMode.None are both
            // rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => ComServer.RegisterOutOfProcessComObject(RegistrationMode.User, type, "server.dll"));
            Assert.Throws<ArgumentException>(() => ComServer.RegisterNetFrameworkInprocessComObject(RegistrationMode.None, type));

            // Unregistering deletes the whole CLSID key, after which COM can no longer create the
            // class.
            ComServer.UnregisterComObject(RegistrationMode.User, type);
            Assert.Null(Registry.CurrentUser.OpenSubKey(ClsidKey(type)));
            var clsid = type.GUID;
            var iid = IID_IUnknown;
            Assert.Equal(REGDB_E_CLASSNOTREG, CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out _));
        }
    }

    // A thumbnail of the color named in the file, half as high as wide.
    [ComVisible(true), Guid("6d1f3e4a-2b7c-4f1e-9a3d-5c8b0e7f1a21")]
    public class ColorThumbnails : ThumbnailProvider
    {
        /// <summary>
        /// Reads the whole base-class Stream as a color name and fills a width by width / 2 bitmap
        /// with it, so "Red" at 48 gives a 48 by 24 red bitmap; width 0 gives null.
        /// </summary>
        protected override Bitmap GetThumbnailBitmap(int width)
        {
            if (width == 0)
                return null;

            var bitmap = new Bitmap(width, width / 2);
            // Disposing the StreamReader also disposes the base class's Stream.
            using (var reader = new StreamReader(Stream))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromName(reader.ReadToEnd()));
            }
            return bitmap;
        }
    }

    // Shows the item's text in a label of the preview pane.
    [ComVisible(true), Guid("0b7e52c8-94d1-4a6f-b2e3-7f19c4d5a6e8")]
    public class TextPreview : PreviewHandler
    {
        /// <summary>
        /// Created in DoPreview and disposed in Unload.
        /// </summary>
        private Label _label;

        /// <summary>
        /// Reads the item's file text into a new label, makes the label's window the handler's
        /// Handle, then SetParentWindow places it in the pane at ParentBounds, which is where the
        /// 400 by 300 size comes from.
        /// </summary>
        protected override void DoPreview()
        {
            _label = new Label { Text = File.ReadAllText(Item.SIGDN_FILESYSPATH) };
            Handle = _label.Handle;
            SetParentWindow(ParentHandle, ParentBounds);
        }

        /// <summary>
        /// Disposes the label before the base Unload runs, which leaves the pane's Controls empty.
        /// </summary>
        protected override void Unload()
        {
            _label.Dispose();
            base.Unload();
        }
    }
}
