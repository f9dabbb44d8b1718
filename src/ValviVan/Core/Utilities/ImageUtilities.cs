using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Image helpers.
    /// </summary>
    public static class ImageUtilities
    {
        /// <summary>
        /// A bitmap copied from a GDI bitmap handle, which stays owned by the caller. With <paramref name="preserveAlpha"/>,
        /// the alpha channel of a 32-bit bitmap is kept (Image.FromHbitmap drops it).
        /// </summary>
        public static Bitmap GetBitmap(IntPtr bitmapHandle, bool preserveAlpha)
        {
            if (bitmapHandle == IntPtr.Zero)
                throw new ArgumentException(null, nameof(bitmapHandle));

            var bitmap = Image.FromHbitmap(bitmapHandle);
            if (!preserveAlpha || Image.GetPixelFormatSize(bitmap.PixelFormat) != 32)
                return bitmap;

            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                var bytes = new byte[Math.Abs(data.Stride) * data.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

                // A bitmap with no alpha at all is opaque, not fully transparent.
                bool hasAlpha = false;
                for (int i = 3; i < bytes.Length; i += 4)
                {
                    if (bytes[i] != 0)
                    {
                        hasAlpha = true;
                        break;
                    }
                }

                if (!hasAlpha)
                    return bitmap;

                var result = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
                var resultData = result.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < data.Height; y++)
                    {
                        Marshal.Copy(bytes, y * Math.Abs(data.Stride), resultData.Scan0 + y * resultData.Stride, bitmap.Width * 4);
                    }
                }
                finally
                {
                    result.UnlockBits(resultData);
                }

                bitmap.UnlockBits(data);
                data = null;
                bitmap.Dispose();
                return result;
            }
            finally
            {
                if (data != null)
                {
                    bitmap.UnlockBits(data);
                }
            }
        }
    }
}
