using ValviVan.Core;
using ValviVan.Core.WindowsShell;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;

namespace ShellN
{
	/// <summary>
	/// As in IShellBrowser, the inherited IOleWindow members are declared again first, because
	/// interop does not supply base interface slots. The remaining order must match the native
	/// vtable. CreateViewWindow receives folder settings as a pointer to FOLDERSETTINGS and the
	/// view rectangle by reference. GetItemObject returns IUnknown, which must be cast to the
	/// interface named by riid. Failures come back as HRESULTs instead of exceptions.
	/// </summary>
	[ComImport, Guid("000214e3-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellView : IOleWindow
	{
		//	STDMETHOD(GetWindow)(THIS_ HWND * lphwnd) PURE;
		[PreserveSig]
		HRESULT GetWindow(IntPtr phwnd);

		//	STDMETHOD(ContextSensitiveHelp)(THIS_ BOOL fEnterMode) PURE;
		[PreserveSig]
		HRESULT ContextSensitiveHelp(bool fEnterMode);

		// STDMETHOD(TranslateAcceleratorW)(THIS_ LPMSG lpmsg) PURE;		
		[PreserveSig]
		HRESULT TranslateAcceleratorW(ref System.Windows.Interop.MSG pmsg);

		// STDMETHOD(EnableModeless)(THIS_ BOOL fEnable) PURE;
		[PreserveSig]
		HRESULT EnableModeless(bool fEnable);

		// STDMETHOD(UIActivate)(THIS_ UINT uState) PURE;
		[PreserveSig]
		HRESULT UIActivate(SVUIA_STATUS uState);

		// STDMETHOD(Refresh)(THIS) PURE;
		[PreserveSig]
		HRESULT Refresh();

		//	STDMETHOD(CreateViewWindow)(THIS_ LPSHELLVIEW pPrevView, 
		//	  LPCFOLDERSETTINGS lpfs,  LPSHELLBROWSER psb, RECT* prcView HWND *pHWnd) PURE;
		[PreserveSig]
		HRESULT CreateViewWindow(IShellView psvPrevious, IntPtr pfs,
			IShellBrowser psb, ref RECT prcView, out IntPtr phWnd);

		//	STDMETHOD(DestroyViewWindow)(THIS) PURE;
		[PreserveSig]
		HRESULT DestroyViewWindow();

		//	STDMETHOD(GetCurrentInfo)(THIS_ LPFOLDERSETTINGS lpfs) PURE;
		[PreserveSig]
		HRESULT GetCurrentInfo(out FOLDERSETTINGS pfs);

		//	STDMETHOD(AddPropertySheetPages)(THIS_ DWORD dwReserved, 
		//	  LPFNSVADDPROPSHEETPAGE pfn, LPARAM lparam) PURE;
		[PreserveSig]
		HRESULT AddPropertySheetPages(uint dwReserved, IntPtr pfn, IntPtr lparam);

		//	STDMETHOD(SaveViewState)(THIS) PURE;
		[PreserveSig]
		HRESULT SaveViewState();

		//	STDMETHOD(SelectItem)(THIS_ LPCITEMIDLIST pidlItem, UINT uFlags) PURE;
		[PreserveSig]
		HRESULT SelectItem(IntPtr pidlItem, SVSIF uFlags);

		//	STDMETHOD(GetItemObject)(THIS_ UINT uItem, REFIID riid, void** ppv) PURE;
		[PreserveSig]
		HRESULT GetItemObject(uint uItem, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
			[MarshalAs(UnmanagedType.IUnknown)] out object ppv);

	}
}
