using ValviVan.Core;
using ValviVan.Core.WindowsShell;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;

namespace ShellN
{
	/// <summary>
	/// Members follow native vtable order, and reordering them sends calls to the wrong slot. Each
	/// getter fills a StringBuilder the caller supplies. Its cch argument must not exceed the
	/// builder's capacity, or the native side may write past the buffer. Setters take plain strings
	/// marshaled as wide strings. Resolve may show UI owned by hwnd unless the SLR flags suppress
	/// it. SetRelativePath expects dwReserved to be zero. The ID list from GetIDList comes from the
	/// COM task allocator, and the caller frees it.
	/// </summary>
	[ComImport, Guid("000214f9-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellLinkW
	{
		// STDMETHOD(GetPath)(THIS_ LPWSTR pszFile, int cch, WIN32_FIND_DATAW *pfd, DWORD fFlags) PURE;		
		[PreserveSig]
		HRESULT GetPath
			([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch,
			ref WIN32_FIND_DATA pfd, uint fFlags);
		// STDMETHOD(GetIDList)(THIS_ LPITEMIDLIST * ppidl) PURE;
		[PreserveSig]
		HRESULT GetIDList(out IntPtr ppidl);
		// STDMETHOD(SetIDList)(THIS_ LPCITEMIDLIST pidl) 
		[PreserveSig]
		HRESULT SetIDList(IntPtr pidl);
		// STDMETHOD(GetDescription)(THIS_ LPWSTR pszName, int cch) PURE;
		[PreserveSig]
		HRESULT GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
		// STDMETHOD(SetDescription)(THIS_ LPCWSTR pszName) PURE;
		[PreserveSig]
		HRESULT SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
		// STDMETHOD(GetWorkingDirectory)(THIS_ LPWSTR pszDir, int cch) PURE;
		[PreserveSig]
		HRESULT GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
		// STDMETHOD(SetWorkingDirectory)(THIS_ LPCWSTR pszDir) 
		[PreserveSig]
		HRESULT SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
		// STDMETHOD(GetArguments)(THIS_ LPWSTR pszArgs, int cch) PURE;
		[PreserveSig]
		HRESULT GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
		// STDMETHOD(SetArguments)(THIS_ LPCWSTR pszArgs) PURE;
		[PreserveSig]
		HRESULT SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
		// STDMETHOD(GetHotkey)(THIS_ WORD *pwHotkey) PURE;
		[PreserveSig]
		HRESULT GetHotkey(out ushort pwHotkey);
		// STDMETHOD(SetHotkey)(THIS_ WORD wHotkey) PURE;
		[PreserveSig]
		HRESULT SetHotkey(ushort wHotkey);
		// STDMETHOD(GetShowCmd)(THIS_ int *iShowCmd) 
		[PreserveSig]
		HRESULT GetShowCmd(out SW piShowCmd);
		// STDMETHOD(SetShowCmd)(THIS_ int iShowCmd) 
		[PreserveSig]
		HRESULT SetShowCmd(SW iShowCmd);
		// STDMETHOD(GetIconLocation)(THIS_ LPWSTR pszIconPath, int cch, int *piIcon) PURE;
		[PreserveSig]
		HRESULT GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
		// STDMETHOD(SetIconLocation)(THIS_ LPCWSTR pszIconPath, int iIcon) PURE;
		[PreserveSig]
		HRESULT SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
		// STDMETHOD(SetRelativePath)(THIS_ LPCWSTR pszPathRel, DWORD dwReserved) PURE;
		[PreserveSig]
		HRESULT SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
		// STDMETHOD(Resolve)(THIS_ HWND hwnd, DWORD fFlags) PURE;
		[PreserveSig]
		HRESULT Resolve(IntPtr hwnd, SLR fFlags);
		// STDMETHOD(SetPath)(THIS_ LPCWSTR pszFile) PURE;
		[PreserveSig]
		HRESULT SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
	}
}
