/*
 * Fetches Windows shell stock icons through SHGetStockIconInfo and returns them as raw handles,
 * Icons, WinForms Bitmaps or WPF BitmapSources. It also caches named bitmaps loaded from the
 * WinForms assembly's embedded resources. Every icon path goes through GetStockIconHandle. The
 * copying converters then destroy the native handle, while GetStockIcon hands back an Icon still
 * wrapping it. StockImages builds one shared ImageList lazily on first access, and
 * AddToStockImages appends to that same list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Imaging = System.Windows.Interop.Imaging;

namespace ValviVan.Core.Utilities
{
    public static class StockIcon
    {
        /// <summary>
        /// The sequential Unicode layout matches the native struct, with szPath as an inline
        /// fixed-size character buffer. cbSize must hold the marshaled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHSTOCKICONINFO
        {
            public int cbSize;
            public IntPtr hIcon;
            public int iSysIconIndex;
            public int iIcon;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        /// <summary>
        /// Values combine with bitwise OR, for example SHGSI_SMALLICON | SHGSI_SELECTED.
        /// SHGSI_LARGEICON is zero, so large is the size whenever the small flag is absent.
        /// </summary>
        [Flags]
        public enum SHGSI
        {
            SHGSI_LARGEICON = 0,
            SHGSI_SMALLICON = 1,
            SHGSI_LINKOVERLAY = 32768,
            SHGSI_SELECTED = 65536,
            SHGSI_SHELLICONSIZE = 4,
        }

        [DllImport("Shell32.dll", SetLastError = false)]
        static extern int SHGetStockIconInfo(StockIconId siid, SHGSI uFlags, ref SHSTOCKICONINFO psii);

        /// <summary>
        /// Callers cast this into SHGSI, and GetStockIconHandle ORs it in on every call so an icon
        /// handle is always requested.
        /// </summary>
        const int SHGSI_ICON = 0x000000100;

        /// <summary>
        /// Lookups ignore case, so "Copy" and "copy" share one bitmap. The same instance goes to
        /// every caller for the process lifetime, so disposing it would break later lookups.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _stockBitmaps =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        public static Bitmap GetStockBitmap(string name)
        {
            return GetStockBitmap(name, Color.Fuchsia);
        }

        public static Bitmap GetStockBitmap(string name, Color transparentColor)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            Bitmap bmp;
            // On a miss the resource name is the Form namespace plus name plus ".bmp"; for
            // example, "Copy" becomes System.Windows.Forms.Copy.bmp in the WinForms assembly.
            if (!_stockBitmaps.TryGetValue(name, out bmp))
            {
                using (var resourceStream = typeof(Form).Assembly.GetManifestResourceStream(typeof(Form).Namespace + "." + name + ".bmp"))
                {
                    if (resourceStream != null)
                    {
                        bmp = (Bitmap)Image.FromStream(resourceStream);
                        bmp.MakeTransparent(transparentColor);
                    }
                    else
                    {
                        // A missing resource yields a blank 16x16 bitmap, which is cached too, so
                        // later lookups of that name don't retry the resource.
                        bmp = new Bitmap(16, 16);
                    }
                }

                // transparentColor only matters on first load; a later call with another colour
                // gets the bitmap cached under the first colour.
                _stockBitmaps.Add(name, bmp);
            }

            return bmp;
        }

        public static void AddToStockImages(ImageList images)
        {
            if (images == null)
            {
                throw new ArgumentNullException(nameof(images));
            }

            // Reading StockImages builds the list first if needed, so added images follow the
            // stock icons. StockImagesCount isn't updated here.
            foreach (Image image in images.Images)
            {
                StockImages.Images.Add(image);
            }
        }

        public static int StockImagesCount { get; private set; }

        public static ImageList StockImages
        {
            get
            {
                if (_stockImages == null)
                {
                    _stockImages = new ImageList();
                    _stockImages.ColorDepth = ColorDepth.Depth32Bit;

                    // Ids 0 through 174 are loaded as small icons in order, so each image's index
                    // equals its StockIconId value. A rejected id gets the DOCNOASSOC icon to keep
                    // indices aligned.
                    var count = 175;
                    for (int childID = 0; childID < count; childID++)
                    {
                        var bmp = GetStockImage((StockIconId)childID, (SHGSI)SHGSI_ICON | SHGSI.SHGSI_SMALLICON);
                        if (bmp == null)
                        {
                            bmp = GetStockImage(StockIconId.DOCNOASSOC, (SHGSI)SHGSI_ICON | SHGSI.SHGSI_SMALLICON);
                        }
                        _stockImages.Images.Add(bmp);
                    }

                    StockImagesCount = _stockImages.Images.Count;
                }

                return _stockImages;
            }
        }
        private static ImageList _stockImages;

        public static Icon GetShieldIcon(SHGSI flags)
        {
            return GetStockIcon(StockIconId.SHIELD, flags);
        }

        public static Bitmap GetShieldImage(SHGSI flags)
        {
            // Icon.FromHandle doesn't take ownership, hence the explicit DestroyIcon after copying
            // to a Bitmap.
            using (var icon = GetShieldIcon(flags))
            {
                if (icon == null)
                {
                    return null;
                }
                var result = icon.ToBitmap();
                ShellUtilities.DestroyIcon(icon.Handle);
                return result;
            }
        }

        public static Bitmap GetStockImage(StockIconId id, SHGSI flags = (SHGSI)SHGSI_ICON | SHGSI.SHGSI_SMALLICON)
        {
            using (var icon = GetStockIcon(id, flags))
            {
                if (icon == null)
                {
                    return null;
                }
                var result = icon.ToBitmap();
                ShellUtilities.DestroyIcon(icon.Handle);
                return result;
            }
        }

        // Callers are responsible for freeing the icon using ShellUtilities.DestroyIcon
        public static IntPtr GetStockIconHandle(StockIconId id, SHGSI flags = (SHGSI)SHGSI_ICON | SHGSI.SHGSI_SMALLICON)
        {
            SHSTOCKICONINFO sii = new SHSTOCKICONINFO();

            flags |= (SHGSI)SHGSI_ICON;
            sii.cbSize = Marshal.SizeOf(typeof(SHSTOCKICONINFO));
            // Zero is S_OK; any other HRESULT yields IntPtr.Zero.
            if (SHGetStockIconInfo(id, flags, ref sii) == 0)
            {
                return sii.hIcon;
            }
            else
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// The returned Icon wraps the live handle, so the caller must free it with
        /// ShellUtilities.DestroyIcon, as GetStockImage does.
        /// </summary>
        public static Icon GetStockIcon(StockIconId id, SHGSI flags = (SHGSI)SHGSI_ICON | SHGSI.SHGSI_SMALLICON)
        {
            var hIcon = GetStockIconHandle(id, flags);
            if (hIcon == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                return Icon.FromHandle(hIcon);
            }
        }

        public static System.Windows.Media.Imaging.BitmapSource GetStockBitmap(StockIconId id, SHGSI flags = (SHGSI)SHGSI_ICON | SHGSI.SHGSI_SMALLICON)
        {
            var hIcon = GetStockIconHandle(id, flags);
            if (hIcon == IntPtr.Zero)
            {
                return null;
            }
            // Int32Rect.Empty takes the whole icon and null sizing keeps its native size. The
            // pixels are copied, so the handle can be destroyed right after.
            var result = Imaging.CreateBitmapSourceFromHIcon(
                hIcon, System.Windows.Int32Rect.Empty, null);
            ShellUtilities.DestroyIcon(hIcon);
            return result;
        }
    }
}
