using ValviVan.Core;
using ValviVan.Core.WindowsShell;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;

namespace ShellN
{
	/// <summary>
	/// Shell extension setup interface. All three native arguments are optional, so pidlFolder and
	/// hkeyProgID may arrive as zero and pdtobj as null.
	/// </summary>
	[ComImport, Guid("000214E8-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellExtInit
	{
		//	  STDMETHOD(Initialize)(THIS_ __in_opt LPCITEMIDLIST pidlFolder,
		//	  __in_opt IDataObject *pdtobj,
		//	  __in_opt HKEY hkeyProgID) PURE;
		[PreserveSig]
		HRESULT Initialize(IntPtr pidlFolder, IDataObject pdtobj, IntPtr hkeyProgID);
	}
}
