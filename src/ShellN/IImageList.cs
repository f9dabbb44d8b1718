/*
 * Declares a COM interface over an image list, with calls to add, replace, remove, draw, copy,
 * merge and clone images, read icons, rectangles and image info, manage size, count and background
 * colour, and run drag imaging. It also declares the IMAGEINFO struct that GetImageInfo fills.
 * Every method keeps PreserveSig, so errors come back as HRESULTs, and the declaration order is
 * the vtable order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("46eb5926-582e-4017-9fdf-e8998daa0950"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IImageList
    {
        /// <summary>
        /// Bitmap handles go across as raw IntPtr values, and pi receives an index back from the
        /// native side.
        /// </summary>
        [PreserveSig]
        HRESULT Add(IntPtr hbmImage, [In] IntPtr hbmMask, out int pi);

        [PreserveSig]
        HRESULT ReplaceIcon(int i, [In] IntPtr hicon, out int pi);

        [PreserveSig]
        HRESULT SetOverlayImage(int iImage, int iOverlay);

        [PreserveSig]
        HRESULT Replace(int i, IntPtr hbmImage, IntPtr hbmMask);

        [PreserveSig]
        HRESULT AddMasked(IntPtr hbmImage, uint crMask, out int pi);

        /// <summary>
        /// The parameter is a pointer to a whole IMAGELISTDRAWPARAMS structure that the caller
        /// fills.
        /// </summary>
        [PreserveSig]
        HRESULT Draw(IntPtr pimldp);

        [PreserveSig]
        HRESULT Remove(int i);

        /// <summary>
        /// The icon comes back as a raw handle that the marshaler neither wraps nor releases.
        /// </summary>
        [PreserveSig]
        HRESULT GetIcon(int i, ILD flags, out IntPtr picon);

        /// <summary>
        /// The out IMAGEINFO receives the whole image info structure written by the native side.
        /// </summary>
        [PreserveSig]
        HRESULT GetImageInfo(int i, out IMAGEINFO pImageInfo);

        [PreserveSig]
        HRESULT Copy(int iDst, [In, MarshalAs(UnmanagedType.IUnknown)] object punkSrc, int iSrc, uint uFlags);

        /// <summary>
        /// The second list travels as an IUnknown, and the result comes back as the interface riid
        /// names, for the caller to cast.
        /// </summary>
        [PreserveSig]
        HRESULT Merge(int i1, [In, MarshalAs(UnmanagedType.IUnknown)] object punk2, int i2, int dx, int dy, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        [PreserveSig]
        HRESULT Clone([MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        [PreserveSig]
        HRESULT GetImageRect(int i, out RECT prc);

        [PreserveSig]
        HRESULT GetIconSize(out int cx, out int cy);

        [PreserveSig]
        HRESULT SetIconSize(int cx, int cy);

        [PreserveSig]
        HRESULT GetImageCount(out int pi);

        [PreserveSig]
        HRESULT SetImageCount(uint uNewCount);

        [PreserveSig]
        HRESULT SetBkColor(uint clrBk, out uint pclr);

        [PreserveSig]
        HRESULT GetBkColor(out uint pclr);

        [PreserveSig]
        HRESULT BeginDrag(int iTrack, int dxHotspot, int dyHotspot);

        [PreserveSig]
        HRESULT EndDrag();

        [PreserveSig]
        HRESULT DragEnter(IntPtr hwndLock, int x, int y);

        [PreserveSig]
        HRESULT DragLeave(IntPtr hwndLock);

        [PreserveSig]
        HRESULT DragMove(int x, int y);

        [PreserveSig]
        HRESULT SetDragCursorImage([In, MarshalAs(UnmanagedType.IUnknown)] object punk, int iDrag, int dxHotspot, int dyHotspot);

        [PreserveSig]
        HRESULT DragShowNolock(bool fShow);

        [PreserveSig]
        HRESULT GetDragImage(out POINT ppt, out POINT pptHotspot, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        [PreserveSig]
        HRESULT GetItemFlags(int i, out uint dwFlags);

        [PreserveSig]
        HRESULT GetOverlayImage(int iOverlay, out int piIndex);
    }

    /// <summary>
    /// Sequential layout makes the field order the native memory layout, so the fields must keep
    /// this order and these types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct IMAGEINFO
    {
        public IntPtr hbmImage;
        public IntPtr hbmMask;
        /// <summary>
        /// These two ints hold space so that rcImage sits after them; removing either would shift
        /// rcImage and misread the rectangle.
        /// </summary>
        public int Unused1;
        public int Unused2;
        public RECT rcImage;
    }
}
