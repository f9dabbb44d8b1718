/*
 * Gets a shell item's thumbnail from the local thumbnail cache and turns it into a WPF image
 * source. Get obtains the cache's shared bitmap object. GetHandle fetches its bitmap handle on
 * first use and keeps it, and GetImageSource converts that handle. Get returns null when no cache
 * is created, when GetThumbnail reports an error and throwOnError is false, or when the returned
 * pointer is zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShellN;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// A thumbnail from the local thumbnail cache. The bitmap stays owned by the cache's shared
    /// bitmap object.
    /// </summary>
    public sealed class Thumbnail
    {
        private static readonly Guid CLSID_LocalThumbnailCache = new Guid("50ef4544-ac9f-4a8e-b21b-8a26180db13f");

        private readonly ISharedBitmap _bitmap;
        /// <summary>
        /// Zero means not fetched yet, so a later GetHandle call retries after a failed fetch.
        /// </summary>
        private IntPtr _handle;

        private Thumbnail(ISharedBitmap bitmap)
        {
            _bitmap = bitmap;
        }

        internal static Thumbnail Get(Item item, int size, WTS_FLAGS flags, bool preloadBitmap, bool throwOnError)
        {
            var cache = ShellUtilities.CreateInstance<IThumbnailCache>(CLSID_LocalThumbnailCache, throwOnError: throwOnError);
            if (cache == null)
                return null;

            IntPtr unknown;
            using (var ppv = new ComMemory(IntPtr.Size))
            {
                // GetThumbnail writes the interface pointer into ppv's memory, and it is read out
                // before that block is disposed.
                var hr = cache.GetThumbnail(item._item, size, flags, ppv.Pointer, out _, out _);
                hr.ThrowOnError(throwOnError);
                if (hr.IsError)
                    return null;

                unknown = Marshal.ReadIntPtr(ppv.Pointer);
            }
            if (unknown == IntPtr.Zero)
                return null;

            var thumbnail = new Thumbnail((ISharedBitmap)Marshal.GetObjectForIUnknown(unknown));
            // The wrapper from GetObjectForIUnknown holds its own reference, so the reference
            // handed out by GetThumbnail is released here.
            Marshal.Release(unknown);
            if (preloadBitmap)
            {
                thumbnail.GetHandle(throwOnError);
            }
            return thumbnail;
        }

        /// <summary>
        /// Builds an image source from the thumbnail bitmap; null options means the bitmap's own size.
        /// </summary>
        public ImageSource GetImageSource(BitmapSizeOptions options, bool throwOnError = true)
        {
            var handle = GetHandle(throwOnError);
            if (handle == IntPtr.Zero)
                return null;

            // Int32Rect.Empty selects the whole bitmap.
            return Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, options ?? BitmapSizeOptions.FromEmptyOptions());
        }

        private IntPtr GetHandle(bool throwOnError)
        {
            if (_handle == IntPtr.Zero)
            {
                _bitmap.GetSharedBitmap(out _handle).ThrowOnError(throwOnError);
            }
            return _handle;
        }
    }
}
