// Stands in for user32's CreateIconFromResourceEx and DestroyIcon. An icon resource (RT_ICON: a DIB with its AND
// mask, or a PNG image) becomes an icon handle as System.Drawing makes them on this machine (Bitmap.GetHicon: what
// Icon.FromHandle reads), which DestroyIcon releases.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace StandIns
{
    /// <summary>
    /// Builds icon handles with Bitmap.GetHicon from PNG or DIB resources, rescales them only when
    /// both asked sizes are positive and differ, and disposes them through GDI+.
    /// </summary>
    [StandInFor("user32")]
    internal static class User32Icons
    {
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_INVALID_ICON_HANDLE = 1402;

        [DllImport("gdiplus")]
        private static extern int GdipDisposeImage(IntPtr image);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr CreateIconFromResourceExFn(IntPtr bits, int size, bool icon, int version, int width, int height, int flags);
        /// <summary>
        /// The icon, version and flags arguments are ignored in this stub, so a cursor is never
        /// made, unlike user32, which makes a cursor when icon is false.
        /// </summary>
        private static readonly CreateIconFromResourceExFn CreateIconFromResourceEx = (bits, size, icon, version, width, height, flags) =>
        {
            if (bits == IntPtr.Zero || size < 40)
            {
                StandIn.SetLastError(ERROR_INVALID_PARAMETER);
                return IntPtr.Zero;
            }

            var data = new byte[size];
            Marshal.Copy(bits, data, 0, size);
            try
            {
                using (var image = Decode(data))
                using (var sized = width > 0 && height > 0 && (image.Width != width || image.Height != height) ? new Bitmap(image, width, height) : new Bitmap(image))
                {
                    return sized.GetHicon();
                }
            }
            catch (ArgumentException)
            {
                StandIn.SetLastError(ERROR_INVALID_PARAMETER);
                return IntPtr.Zero;
            }
        };

        // a PNG as is; a DIB (BITMAPINFOHEADER, height doubled for the mask) read as the one image of an .ico file
        private static Bitmap Decode(byte[] data)
        {
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
                return new Bitmap(new MemoryStream(data));

            var width = BitConverter.ToInt32(data, 4);
            var height = BitConverter.ToInt32(data, 8) / 2;
            using (var ico = new MemoryStream())
            using (var writer = new BinaryWriter(ico))
            {
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)1);
                writer.Write((byte)(width >= 256 ? 0 : width));
                writer.Write((byte)(height >= 256 ? 0 : height));
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((ushort)1);
                writer.Write(BitConverter.ToUInt16(data, 14));
                writer.Write(data.Length);
                writer.Write(22);
                writer.Write(data);
                writer.Flush();
                ico.Position = 0;
                using (var icon = new Icon(ico))
                {
                    return icon.ToBitmap();
                }
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool DestroyIconFn(IntPtr icon);
        private static readonly DestroyIconFn DestroyIcon = icon =>
        {
            if (icon == IntPtr.Zero || GdipDisposeImage(icon) != 0)
            {
                StandIn.SetLastError(ERROR_INVALID_ICON_HANDLE);
                return false;
            }
            return true;
        };
    }
}
