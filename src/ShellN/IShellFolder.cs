using ValviVan.Core;
using ValviVan.Core.WindowsShell;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;

namespace ShellN
{
	/// <summary>
	/// Method order mirrors the native vtable and must not change. Item ID lists are raw IntPtr
	/// values. A list returned through ppidl or ppidlOut comes from the COM task allocator, and the
	/// caller frees it with Marshal.FreeCoTaskMem. GetDisplayNameOf writes into a STRRET buffer the
	/// caller allocates at pName. GetAttributesOf reads rgfInOut as the attributes to query and
	/// writes back only those shared by all cidl items. SizeParamIndex ties each array's length to
	/// its count argument.
	/// </summary>
	[ComImport, Guid("000214e6-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellFolder
	{

		//	STDMETHOD(ParseDisplayName)(THIS_ HWND hwnd, LPBC pbc, LPWSTR pszDisplayName, ULONG *pchEaten, LPITEMIDLIST *ppidl, ULONG *pdwAttributes) PURE;
		[PreserveSig]
		HRESULT ParseDisplayName(IntPtr hwnd, IBindCtx pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out int pchEaten, out IntPtr ppidl, IntPtr pdwAttributes);

		//	STDMETHOD(EnumObjects)(THIS_ HWND hwnd, SHCONTF grfFlags, LPENUMIDLIST *ppenumIDList) PURE;
		[PreserveSig]
		HRESULT EnumObjects(IntPtr hwnd, SHCONTF grfFlags, out IEnumIDList ppenumIDList);

		//	STDMETHOD(BindToObject)(THIS_ LPCITEMIDLIST pidl, LPBC pbc, REFIID riid, void **ppv) PURE;
		[PreserveSig]
		HRESULT BindToObject(IntPtr pidl, IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, 
			[MarshalAs(UnmanagedType.IUnknown)] out object ppv);

		//	STDMETHOD(BindToStorage)(THIS_ LPCITEMIDLIST pidl, LPBC pbc, REFIID riid, void **ppv) PURE;
		[PreserveSig]
		HRESULT BindToStorage(IntPtr pidl, IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

		//	STDMETHOD(CompareIDs)(THIS_ LPARAM lParam, LPCITEMIDLIST pidl1, LPCITEMIDLIST pidl2) PURE;
		[PreserveSig]
		HRESULT CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);

		//	STDMETHOD(CreateViewObject)(THIS_ HWND hwndOwner, REFIID riid, void **ppv) PURE;
		[PreserveSig]
		HRESULT CreateViewObject(IntPtr hwndOwner, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, 
			[MarshalAs(UnmanagedType.IUnknown)] out object ppv);

		//	STDMETHOD(GetAttributesOf)(THIS_ UINT cidl, LPCITEMIDLIST *apidl, SFGAOF *rgfInOut) PURE;
		[PreserveSig]
		HRESULT GetAttributesOf(int cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] apidl,
			ref SFGAO rgfInOut);

		//	STDMETHOD(GetUIObjectOf)(THIS_ HWND hwndOwner, UINT cidl, LPCITEMIDLIST *apidl, 
		//											REFIID riid, UINT *rgfReserved, void **ppv) PURE;
		[PreserveSig]
		HRESULT GetUIObjectOf(IntPtr hwndOwner, int cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] apidl,
				[MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr rgfReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

		//	STDMETHOD(GetDisplayNameOf)(THIS_LPCITEMIDLIST pidl, SHGDNF uFlags, LPSTRRET lpName) PURE;
		[PreserveSig]
		HRESULT GetDisplayNameOf(IntPtr pidl, SHGDNF uFlags, IntPtr pName);

		//	STDMETHOD(SetNameOf)(THIS_ HWND hwnd, LPCITEMIDLIST pidl,    
		//	LPCWSTR pszName, SHGDNF uFlags, LPITEMIDLIST *ppidlOut) PURE;
		[PreserveSig]
		HRESULT SetNameOf(IntPtr hwnd, IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszName, SHGDNF uFlags,
			out IntPtr ppidlOut);

	}

}
