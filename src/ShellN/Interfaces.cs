using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using ValviVan.Core.WindowsShell;

namespace ShellN;

/// <summary> Exposes methods that create, destroy, and manage the size, position, and visual activation state of a Shell view window. </summary>
[ComImport, Guid("88e39e80-3578-11cf-ae69-08002b2e1262"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IShellView2 : IShellView, IOleWindow
{
    #region IOleWindow
    /// <summary>
    /// The runtime does not carry base-interface methods into a ComImport vtable, so every
    /// inherited method is declared again here. Declaration order must match the native vtable
    /// exactly: the IOleWindow methods, then IShellView, then IShellView2. Moving, adding or
    /// removing a member shifts every later slot and calls the wrong native method. PreserveSig
    /// returns the HRESULT instead of throwing, so callers must check it. The handle is written
    /// through the supplied pointer, which must point to writable storage for one window handle.
    /// </summary>
    [PreserveSig]
    new HRESULT GetWindow(IntPtr phwnd);
    /// <summary>
    /// The bool is marshalled as a 4-byte Win32 BOOL.
    /// </summary>
    [PreserveSig]
    new HRESULT ContextSensitiveHelp(bool fEnterMode);
    #endregion
    /// <summary>
    /// Passing by ref gives the native side the address of the caller's MSG, so it can read the
    /// message in place.
    /// </summary>
    [PreserveSig]
    HRESULT TranslateAcceleratorW(ref MSG pmsg);  // use ptr if not using casting
    /// <summary>
    /// This is the same slot order as IShellView. It stays at this position even when only the
    /// newer methods are used.
    /// </summary>
    [PreserveSig]
    HRESULT EnableModeless(bool fEnable);
    /// <summary>
    /// The activation state is passed as the enum's underlying integer value.
    /// </summary>
    [PreserveSig]
    HRESULT UIActivate(SVUIA_STATUS uState);
    /// <summary>
    /// This returns a failure HRESULT rather than throwing, because of PreserveSig.
    /// </summary>
    [PreserveSig]
    HRESULT Refresh();
    /// <summary>
    /// psvPrevious may be null when there is no earlier view to replace. pfs is a raw pointer to a
    /// FOLDERSETTINGS block owned by the caller. prcView is passed by address. phWnd receives the
    /// new view window handle only when the HRESULT indicates success.
    /// </summary>
    [PreserveSig]
    HRESULT CreateViewWindow(IShellView? psvPrevious, IntPtr pfs, IShellBrowser psb, ref RECT prcView, out IntPtr phWnd);
    /// <summary>
    /// This follows CreateViewWindow in the vtable. The view window handle returned earlier should
    /// not be used after this call succeeds.
    /// </summary>
    [PreserveSig]
    HRESULT DestroyViewWindow();
    /// <summary>
    /// FOLDERSETTINGS is copied out by value into the caller's struct.
    /// </summary>
    [PreserveSig]
    HRESULT GetCurrentInfo(out FOLDERSETTINGS pfs);
    /// <summary>
    /// pfn is a raw callback pointer. The native side calls it once per page, passing lparam back
    /// unchanged.
    /// </summary>
    [PreserveSig]
    HRESULT AddPropertySheetPages(uint dwReserved, IntPtr pfn, IntPtr lparam);
    /// <summary>
    /// This takes no arguments. Its position is what keeps the later IShellView2 slots aligned.
    /// </summary>
    [PreserveSig]
    HRESULT SaveViewState();
    /// <summary>
    /// pidlItem is a raw item ID list pointer and is not marshalled. The caller keeps it valid for
    /// the duration of the call.
    /// </summary>
    [PreserveSig]
    HRESULT SelectItem(IntPtr pidlItem, SVSIF uFlags);
    /// <summary>
    /// LPStruct makes the Guid travel as a pointer to the GUID, which the native REFIID expects.
    /// ppv is marshalled as IUnknown and is null when the call fails.
    /// </summary>
    [PreserveSig]
    HRESULT GetItemObject(uint uItem, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppv);
    /// <summary>
    /// This is the first IShellView2 slot. The view ID is written through pvid, which must point to
    /// storage for one GUID.
    /// </summary>
    [PreserveSig]
    HRESULT GetView(IntPtr pvid, uint uView);
    /// <summary>
    /// lpParams points to a caller-owned parameter block. The native side may write the resulting
    /// window handle into it.
    /// </summary>
    [PreserveSig]
    HRESULT CreateViewWindow2(IntPtr lpParams);
    /// <summary>
    /// pidlNew is passed as a raw pointer, so no marshalling copy is made.
    /// </summary>
    [PreserveSig]
    HRESULT HandleRename(IntPtr pidlNew);
    /// <summary>
    /// ppt points to the POINT where the item is placed. Like the other pointers here, it is passed
    /// without marshalling.
    /// </summary>
    [PreserveSig]
    HRESULT SelectAndPositionItem(IntPtr pidlItem, SVSIF uFlags, IntPtr ppt);
}


/// <summary> Exposes methods that retrieve thumbnail images from the cache. </summary>
[ComImport, Guid("F676C15D-596A-4ce2-8234-33996F445DB1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IThumbnailCache
{
    /// <summary>
    /// ppvThumb is the address where the cached bitmap interface pointer is written. That reference
    /// belongs to the caller, who must release it. pThumbnailID can later be passed to
    /// GetThumbnailByID to fetch the same entry again. pOutFlags reports how the cache satisfied
    /// the request.
    /// </summary>
    [PreserveSig]
    HRESULT GetThumbnail(IShellItem pShellItem, int cxyRequestedThumbSize, WTS_FLAGS flags, IntPtr ppvThumb, out WTS_CACHEFLAGS pOutFlags, out Guid pThumbnailID);

    /// <summary>
    /// The thumbnail ID must come from an earlier GetThumbnail call. ppvThumb follows the same
    /// ownership rule as in GetThumbnail.
    /// </summary>
    [PreserveSig]
    HRESULT GetThumbnailByID(Guid thumbnailID, int cxyRequestedThumbSize, IntPtr ppvThumb, out WTS_CACHEFLAGS pOutFlags);
}


/// <summary> Enables a Shell extension to provide a thumbnail image for an item, such as a file, that it is associated with. </summary>
[ComImport, Guid("e357fccd-a995-4576-b01f-234630154e96"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IThumbnailProvider
{
    /// <summary>
    /// cx is the maximum width and height in pixels, so the bitmap fits in a cx by cx square. The
    /// returned HBITMAP belongs to the caller, who must delete it with DeleteObject. pdwAlpha
    /// states whether the bitmap's alpha channel is meaningful.
    /// </summary>
    [PreserveSig]
    HRESULT GetThumbnail(int cx, out IntPtr phbmp, out WTS_ALPHATYPE pdwAlpha);
}


/// <summary> Provides information on the state of the Shell view. </summary>
[ComImport, Guid("69829f76-b143-4d75-af35-9eace694d683"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IViewStatus
{
    /// <summary> Requests the status of the Shell View . </summary>
    [PreserveSig]
    HRESULT GetStatus(out DEFVIEWSTATUS status);

    /// <summary> Requests an ID for the currently occurring operation, specified by a value. </summary>
    [PreserveSig]
    HRESULT GetOperationID(out int id);

    /// <summary> Notifies the view that the Explorer window is ready. </summary>
    [PreserveSig]
    HRESULT OnExplorerWindowReady();
}


/// <summary> Exposes methods that set and retrieve the visual properties of a control, such as watermark, colors, item height, font and theme. </summary>
[ComImport, Guid("e693cf68-d967-4112-8763-99172aee5e5a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IVisualProperties
{
    /// <summary> Sets a watermark bitmap and options for the watermark. </summary>
    [PreserveSig]
    HRESULT SetWatermark(IntPtr hbmp, VPWATERMARKFLAGS vpwf);
    /// <summary> Specifies the color the application requests to apply to a user interface (UI) element through the application's own user interface. </summary>
    [PreserveSig]
    HRESULT SetColor(VPCOLORFLAGS vpcf, uint cr);
    /// <summary> Retrieves the current color of a user interface (UI) element. </summary>
    [PreserveSig]
    HRESULT GetColor(VPCOLORFLAGS vpcf, out uint pcr);
    /// <summary> Specifies the requested item height for a control, in pixels. </summary>
    [PreserveSig]
    HRESULT SetItemHeight(int cyItemInPixels);
    /// <summary> Retrieves the current item height of a user interface (UI) element. </summary>
    [PreserveSig]
    HRESULT GetItemHeight(out int cyItemInPixels);
    /// <summary> Specifies the requested font to be applied to a control or other user interface (UI) element, as an application desires. </summary>
    [PreserveSig]
    HRESULT SetFont(ref LOGFONT plf, bool bRedraw);
    /// <summary> Retrieves the font object used to display text in a control. </summary>
    [PreserveSig]
    HRESULT GetFont(out LOGFONT plf);
    /// <summary> Sets a new visual theme. </summary>
    [PreserveSig]
    HRESULT SetTheme([MarshalAs(UnmanagedType.LPWStr)] string pszSubAppName, [MarshalAs(UnmanagedType.LPWStr)] string pszSubIdList);
}

#region Obsolete Internet Browser Interfaces

/// <summary> Exposes methods of the web browser control. </summary>
[ComImport, Guid("eab22ac1-30c1-11cf-a7eb-0000c05bae0b"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
interface IWebBrowser
{
    /// <summary> Navigates back one item in the window's history list. </summary>
    [PreserveSig]
    HRESULT GoBack();

    /// <summary> Navigates forward one item in the window's history list. </summary>
    [PreserveSig]
    HRESULT GoForward();

    /// <summary> Navigates to the home (start) page. </summary>
    [PreserveSig]
    HRESULT GoHome();

    /// <summary> Navigates to the search page. </summary>
    [PreserveSig]
    HRESULT GoSearch();

    /// <summary> Navigates the current window to the specified URL. </summary>
    [PreserveSig]
    HRESULT Navigate([MarshalAs(UnmanagedType.BStr)] string URL, IntPtr Flags, IntPtr TargetFrameName, IntPtr PostData, IntPtr Headers);

    /// <summary> Refreshes the current page. </summary>
    [PreserveSig]
    HRESULT Refresh();

    /// <summary> Refreshes the current page. </summary>
    [PreserveSig]
    HRESULT Refresh2(IntPtr Level);

    /// <summary> Stops opening a file. </summary>
    [PreserveSig]
    HRESULT Stop();

    /// <summary> Gets the Application object. </summary>
    [PreserveSig]
    HRESULT get_Application([MarshalAs(UnmanagedType.IDispatch)] out object? ppDisp);

    /// <summary> Gets the parent's IDispatch interface. </summary>
    [PreserveSig]
    HRESULT get_Parent([MarshalAs(UnmanagedType.IDispatch)] out object? ppDisp);

    /// <summary> Gets the container for the control. </summary>
    [PreserveSig]
    HRESULT get_Container([MarshalAs(UnmanagedType.IDispatch)] out object? ppDisp);

    /// <summary> Gets the current Document object, if any. </summary>
    [PreserveSig]
    HRESULT get_Document([MarshalAs(UnmanagedType.IDispatch)] out object? ppDisp);

    /// <summary> Gets a value indicating whether the object is at the top level or is embedded. </summary>
    [PreserveSig]
    HRESULT get_TopLevelContainer(out bool pBool);

    /// <summary> Gets the type of the contained document object. </summary>
    [PreserveSig]
    HRESULT get_Type(out IntPtr Type);

    /// <summary> Gets the left edge coordinate. </summary>
    [PreserveSig]
    HRESULT get_Left(out int pl);

    /// <summary> Sets the left edge coordinate. </summary>
    [PreserveSig]
    HRESULT put_Left(int Left);

    /// <summary> Gets the top edge coordinate. </summary>
    [PreserveSig]
    HRESULT get_Top(out int pl);

    /// <summary> Sets the top edge coordinate. </summary>
    [PreserveSig]
    HRESULT put_Top(int Top);

    /// <summary> Gets the element width. </summary>
    [PreserveSig]
    HRESULT get_Width(out int pl);

    /// <summary> Sets the element width. </summary>
    [PreserveSig]
    HRESULT put_Width(int Width);

    /// <summary> Gets the element height. </summary>
    [PreserveSig]
    HRESULT get_Height(out int pl);

    /// <summary> Sets the element height. </summary>
    [PreserveSig]
    HRESULT put_Height(int Height);

    /// <summary> Gets the short (UI-friendly) name of the URL/path of the current top-level document. </summary>
    [PreserveSig]
    HRESULT get_LocationName(out IntPtr LocationName);

    /// <summary> Gets the full URL/path of the current top-level document. </summary>
    [PreserveSig]
    HRESULT get_LocationURL(out IntPtr LocationURL);

    /// <summary> Gets a value indicating whether the object is busy navigating or downloading. </summary>
    [PreserveSig]
    HRESULT get_Busy(out bool pBool);
}


/// <summary> Provides programmatic control of Shell browser windows. </summary>
[ComImport, Guid("d30c1661-cdaf-11d0-8a3e-00c04fc9e26e"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
interface IWebBrowser2 : IWebBrowserApp, IWebBrowser
{
    #region IWebBrowser
    /// <summary> Navigates back one item in the window's history list. </summary>
    [PreserveSig]
    new HRESULT GoBack();

    /// <summary> Navigates forward one item in the window's history list. </summary>
    [PreserveSig]
    new HRESULT GoForward();

    /// <summary> Navigates to the home (start) page. </summary>
    [PreserveSig]
    new HRESULT GoHome();

    /// <summary> Navigates to the search page. </summary>
    [PreserveSig]
    new HRESULT GoSearch();

    /// <summary> Navigates the current window to the specified URL. </summary>
    [PreserveSig]
    new HRESULT Navigate([MarshalAs(UnmanagedType.BStr)] string URL, IntPtr Flags, IntPtr TargetFrameName, IntPtr PostData, IntPtr Headers);

    /// <summary> Refreshes the current page. </summary>
    [PreserveSig]
    new HRESULT Refresh();

    /// <summary> Refreshes the current page. </summary>
    [PreserveSig]
    new HRESULT Refresh2(IntPtr Level);

    /// <summary> Stops opening a file. </summary>
    [PreserveSig]
    new HRESULT Stop();

    /// <summary> Gets the Application object. </summary>
    [PreserveSig]
    new HRESULT get_Application([MarshalAs(UnmanagedType.IDispatch)] out object? ppDisp);

    /// <summary> Gets the parent's IDispatch interface. </summary>
    [PreserveSig]
    new HRESULT get_Parent([MarshalAs(UnmanagedType.IDispatch)] out object? ppDisp);

    /// <summary> Gets the container for the control. </summary>
    [PreserveSig]
    new HRESULT get_Container([MarshalAs(UnmanagedType.IDispatch)] out object? ppDisp);

    /// <summary> Gets the current Document object, if any. </summary>
    [PreserveSig]
    new HRESULT get_Document([MarshalAs(UnmanagedType.IDispatch)] out object? ppDisp);

    /// <summary> Gets a value indicating whether the object is at the top level or is embedded. </summary>
    [PreserveSig]
    new HRESULT get_TopLevelContainer(out bool pBool);

    /// <summary> Gets the type of the contained document object. </summary>
    [PreserveSig]
    new HRESULT get_Type(out IntPtr Type);

    /// <summary> Gets the left edge coordinate. </summary>
    [PreserveSig]
    new HRESULT get_Left(out int pl);

    /// <summary> Sets the left edge coordinate. </summary>
    [PreserveSig]
    new HRESULT put_Left(int Left);

    /// <summary> Gets the top edge coordinate. </summary>
    [PreserveSig]
    new HRESULT get_Top(out int pl);

    /// <summary> Sets the top edge coordinate. </summary>
    [PreserveSig]
    new HRESULT put_Top(int Top);

    /// <summary> Gets the element width. </summary>
    [PreserveSig]
    new HRESULT get_Width(out int pl);

    /// <summary> Sets the element width. </summary>
    [PreserveSig]
    new HRESULT put_Width(int Width);

    /// <summary> Gets the element height. </summary>
    [PreserveSig]
    new HRESULT get_Height(out int pl);

    /// <summary> Sets the element height. </summary>
    [PreserveSig]
    new HRESULT put_Height(int Height);

    /// <summary> Gets the short (UI-friendly) name of the URL/path of the current top-level document. </summary>
    [PreserveSig]
    new HRESULT get_LocationName(out IntPtr LocationName);

    /// <summary> Gets the full URL/path of the current top-level document. </summary>
    [PreserveSig]
    new HRESULT get_LocationURL(out IntPtr LocationURL);

    /// <summary> Gets a value indicating whether the object is busy navigating or downloading. </summary>
    [PreserveSig]
    new HRESULT get_Busy(out bool pBool);
    #endregion
    /// <summary> Quits Shell browser windows. </summary>
    [PreserveSig]
    HRESULT Quit();

    /// <summary> Returns window dimensions. </summary>
    [PreserveSig]
    HRESULT ClientToWindow(ref int pcx, ref int pcy);

    /// <summary> Sets a named property. </summary>
    [PreserveSig]
    HRESULT PutProperty([MarshalAs(UnmanagedType.BStr)] string Property, object vtValue);

    /// <summary> Gets a named property. </summary>
    [PreserveSig]
    HRESULT GetProperty([MarshalAs(UnmanagedType.BStr)] string Property, out object? pvtValue);

    /// <summary> Gets the name of the application. </summary>
    [PreserveSig]
    HRESULT get_Name(out IntPtr Name);

    /// <summary> Gets the window's handle. </summary>
    [PreserveSig]
    HRESULT get_HWND(out long pHWND);

    /// <summary> Gets the fully qualified path of the application's executable. </summary>
    [PreserveSig]
    HRESULT get_FullName(out IntPtr FullName);

    /// <summary> Gets the folder that contains the application's executable. </summary>
    [PreserveSig]
    HRESULT get_Path(out IntPtr Path);

    /// <summary> Gets a value indicating whether the object is visible or not. </summary>
    [PreserveSig]
    HRESULT get_Visible(out bool pBool);

    /// <summary> Sets a value indicating whether the object is visible or not. </summary>
    [PreserveSig]
    HRESULT put_Visible(bool Value);

    /// <summary> Gets a value indicating whether the status bar is visible. </summary>
    [PreserveSig]
    HRESULT get_StatusBar(out bool pBool);

    /// <summary> Sets a value indicating whether the status bar is visible. </summary>
    [PreserveSig]
    HRESULT put_StatusBar(bool Value);

    /// <summary> Gets the text in the status bar. </summary>
    [PreserveSig]
    HRESULT get_StatusText(out IntPtr StatusText);

    /// <summary> Sets the text in the status bar. </summary>
    [PreserveSig]
    HRESULT put_StatusText([MarshalAs(UnmanagedType.BStr)] string StatusText);

    /// <summary> Gets a value indicating whether the toolbars are visible. </summary>
    [PreserveSig]
    HRESULT get_ToolBar(out int Value);

    /// <summary> Sets a value indicating whether the toolbars are visible. </summary>
    [PreserveSig]
    HRESULT put_ToolBar(int Value);

    /// <summary> Gets a value indicating whether the menu bar is visible. </summary>
    [PreserveSig]
    HRESULT get_MenuBar(out bool Value);

    /// <summary> Sets a value indicating whether the menu bar is visible. </summary>
    [PreserveSig]
    HRESULT put_MenuBar(bool Value);

    /// <summary> Gets a value indicating whether the object window is in full-screen mode. </summary>
    [PreserveSig]
    HRESULT get_FullScreen(out bool pbFullScreen);

    /// <summary> Sets a value indicating whether the object window is in full-screen mode. </summary>
    [PreserveSig]
    HRESULT put_FullScreen(bool bFullScreen);

    /// <summary> Navigates to a URL or file. </summary>
    [PreserveSig]
    HRESULT Navigate2(IntPtr URL, IntPtr Flags, IntPtr TargetFrameName, IntPtr PostData, IntPtr Headers);

    /// <summary> Determines whether a status code is available for the specified command. </summary>
    [PreserveSig]
    HRESULT QueryStatusWB(OLECMDID cmdID, out OLECMDF pcmdf);

    /// <summary> Executes a command. </summary>
    [PreserveSig]
    HRESULT ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, IntPtr pvaIn, out object? pvaOut);

    /// <summary> Shows or hides Browser bars using their class identifier (CLSID) or their title. </summary>
    [PreserveSig]
    HRESULT ShowBrowserBar(IntPtr pvaClsid, IntPtr pvarShow, IntPtr pvarSize);

    /// <summary> Gets the ready state. </summary>
    [PreserveSig]
    HRESULT get_ReadyState(out READYSTATE plReadyState);

    /// <summary> Gets a value indicating whether the object is offline. </summary>
    [PreserveSig]
    HRESULT get_Offline(out bool pbOffline);

    /// <summary> Sets a value indicating whether the object is offline. </summary>
    [PreserveSig]
    HRESULT put_Offline(bool bOffline);

    /// <summary> Gets a value indicating whether the object is in silent mode. </summary>
    [PreserveSig]
    HRESULT get_Silent(out bool pbSilent);

    /// <summary> Sets a value indicating whether the object is in silent mode. </summary>
    [PreserveSig]
    HRESULT put_Silent(bool bSilent);

    /// <summary> Gets a value that specifies whether to register as the browser for Windows Explorer. </summary>
    [PreserveSig]
    HRESULT get_RegisterAsBrowser(out bool pbRegister);

    /// <summary> Sets a value that specifies whether to register as the browser for Windows Explorer. </summary>
    [PreserveSig]
    HRESULT put_RegisterAsBrowser(bool bRegister);

    /// <summary> Gets a value that specifies whether to register the ClassFactory for use as a Microsoft Internet Explorer drop target. </summary>
    [PreserveSig]
    HRESULT get_RegisterAsDropTarget(out bool pbRegister);

    /// <summary> Sets a value that specifies whether to register the ClassFactory for use as a Microsoft Internet Explorer drop target. </summary>
    [PreserveSig]
    HRESULT put_RegisterAsDropTarget(bool bRegister);

    /// <summary> Gets a value that specifies whether the browser should be opened in theater mode. </summary>
    [PreserveSig]
    HRESULT get_TheaterMode(out bool pbRegister);

    /// <summary> Sets a value that specifies whether the browser should be opened in theater mode. </summary>
    [PreserveSig]
    HRESULT put_TheaterMode(bool bRegister);

    /// <summary> Gets a value indicating whether the address bar is visible. </summary>
    [PreserveSig]
    HRESULT get_AddressBar(out bool Value);

    /// <summary> Sets a value indicating whether the address bar is visible. </summary>
    [PreserveSig]
    HRESULT put_AddressBar(bool Value);

    /// <summary> Gets a value indicating whether the object can be resized. </summary>
    [PreserveSig]
    HRESULT get_Resizable(out bool Value);

    /// <summary> Sets a value indicating whether the object can be resized. </summary>
    [PreserveSig]
    HRESULT put_Resizable(bool Value);

}
#endregion
