using ValviVan.Core;
using ValviVan.Core.WindowsShell;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ShellN
{
	/// <summary>
	/// The HBITMAP returned through phbm belongs to the caller, who must release it with
	/// DeleteObject.
	/// </summary>
	[ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellItemImageFactory
	{
		//	[local] HRESULT GetImage (**  SIZE actual, UINT flags, **		  HBITMAP *phbm)			; 
		[PreserveSig]
		HRESULT GetImage(tagSIZE size, SIIGBF flags, out IntPtr phbm);
	}
}
