/*
 * Base class for thumbnail providers. A derived class draws a Bitmap for the requested size, and
 * the base class turns it into a GDI bitmap handle for the host through IThumbnailProvider. A
 * missing bitmap makes the call fail with E_FAIL.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows;
using System.Drawing.Imaging;
using System.Drawing;
using HRESULTS = ShellN.HRESULT;

namespace ValviVan.Core.Handlers
{
    using ShellN;
    using Utilities;
    using WindowsShell;

    [ComVisible(true)]
    public abstract class ThumbnailProvider : Handler, IThumbnailProvider
    {
        #region Constructors

        protected ThumbnailProvider()
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Receives the host's cx unchanged; returning null makes GetThumbnail report E_FAIL.
        /// </summary>
        protected abstract Bitmap GetThumbnailBitmap(int width);

        /// <summary>
        /// Returns the thumbnail bitmap handle; by default it is created from GetThumbnailBitmap(int).
        /// </summary>
        protected virtual IntPtr GetThumbnailBitmapHandle(int width)
        {
            var bitmap = GetThumbnailBitmap(width);
            if (bitmap == null)
                return IntPtr.Zero;
            // GetHbitmap creates a new GDI bitmap, and its handle is passed to the host as the
            // result.
            return bitmap.GetHbitmap();
        }

        HRESULT IThumbnailProvider.GetThumbnail(
            int cx,
            out IntPtr phbmp,
            out WTS_ALPHATYPE pdwAlpha)
        {
            // Set first so the out parameter is assigned on every return path, including failure.
            pdwAlpha = WTS_ALPHATYPE.WTSAT_UNKNOWN;

            phbmp = GetThumbnailBitmapHandle(cx);
            Trace(TraceLevel.Verbose, "cx:" + cx.ToString() + " handle:" + phbmp);
            // A zero handle means no thumbnail was produced, whether from a null bitmap or from an
            // overriding GetThumbnailBitmapHandle.
            if (phbmp == IntPtr.Zero)
                return HRESULTS.E_FAIL;

            return HRESULTS.S_OK;
        }

        #endregion Methods
    }
}
