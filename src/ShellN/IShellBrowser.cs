using ValviVan.Core;
using ValviVan.Core.WindowsShell;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Interop;

namespace ShellN
{
	/// <summary>
	/// Derives from IOleWindow, but COM interop does not carry base interface slots into a derived
	/// ComImport interface, so GetWindow and ContextSensitiveHelp are declared again first. Members
	/// must stay in native vtable order; moving or removing one makes every later call land on the
	/// wrong native method. PreserveSig returns failures as HRESULT values instead of exceptions,
	/// so callers must check each result. Item ID lists and window and menu handles travel as raw
	/// IntPtr values.
	/// </summary>
	[ComImport, Guid("000214e2-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellBrowser : IOleWindow
	{

		//	STDMETHOD(GetWindow)(THIS_ HWND * lphwnd) PURE;
		[PreserveSig]
		HRESULT GetWindow(IntPtr phwnd);

		//	STDMETHOD(ContextSensitiveHelp)(THIS_ BOOL fEnterMode) PURE;
		[PreserveSig]
		HRESULT ContextSensitiveHelp(bool fEnterMode);

		//	STDMETHOD(InsertMenusSB)(THIS_ HMENU hmenuShared, LPOLEMENUGROUPWIDTHS lpMenuWidths) PURE;
		[PreserveSig]
		HRESULT InsertMenusSB(IntPtr hmenuShared, IntPtr lpMenuWidths);

		//	STDMETHOD(SetMenuSB)(THIS_ HMENU hmenuShared, HOLEMENU holemenuRes, HWND hwndActiveObject) PURE;
		[PreserveSig]
		HRESULT SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, IntPtr hwndActiveObject);


		//	STDMETHOD(RemoveMenusSB)(THIS_ HMENU hmenuShared) PURE;
		[PreserveSig]
		HRESULT RemoveMenusSB(IntPtr hmenuShared);

		//	STDMETHOD(SetStatusTextSB)(THIS_ LPCOLESTR poszStatusText) PURE;
		[PreserveSig]
		HRESULT SetStatusTextSB([MarshalAs(UnmanagedType.LPWStr)] string pszStatusText);

		//	STDMETHOD(EnableModelessSB)(THIS_ BOOL fEnable) PURE;
		[PreserveSig]
		HRESULT EnableModelessSB(bool fEnable);

		//	STDMETHOD(TranslateAcceleratorSB)(THIS_ LPMSG lpmsg, WORD wID) PURE;
		[PreserveSig]
		HRESULT TranslateAcceleratorSB(ref System.Windows.Interop.MSG pmsg, ushort wID);

		//	STDMETHOD(BrowseObject)(THIS_ LPCITEMIDLIST pidl, UINT wFlags) PURE;
		[PreserveSig]
		HRESULT BrowseObject(IntPtr pidl, SBSP wFlags);

		//	STDMETHOD(GetViewStateStream)(THIS_ DWORD grfMode, LPSTREAM *ppStrm) PURE;
		[PreserveSig]
		HRESULT GetViewStateStream(uint grfMode, out IStream ppStrm);

		//	STDMETHOD(GetControlWindow)(THIS_ UINT id, HWND * lphwnd) PURE;
		[PreserveSig]
		HRESULT GetControlWindow(FCW id, out IntPtr phwnd);

		//	STDMETHOD(SendControlMsg)(THIS_ UINT id, UINT uMsg, WPARAM wParam, LPARAM lParam, LRESULT *pret) PURE;
		[PreserveSig]
		HRESULT SendControlMsg(uint id, uint uMsg, IntPtr wParam, IntPtr lParam, out IntPtr pret);

		//	STDMETHOD(QueryActiveShellView)(THIS_  struct IShellView ** ppshv) PURE;
		[PreserveSig]
		HRESULT QueryActiveShellView(out IShellView ppshv);

		//	STDMETHOD(OnViewWindowActive)(THIS_  struct IShellView * pshv ) PURE;
		[PreserveSig]
		HRESULT OnViewWindowActive(IShellView pshv);

		//	STDMETHOD(SetToolbarItems)(THIS_ LPTBBUTTONSB lpButtons, UINT nButtons, UINT uFlags) PURE;
		[PreserveSig]
		HRESULT SetToolbarItems(IntPtr lpButtons, int nButtons, uint uFlags);

	}


}
