using System;
using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsPropertySystem
{
	/// <summary>
	/// An ordered list of property descriptions, as parsed from a prop list string (propsys.h).
	/// </summary>
	[ComImport, Guid("1f9fc1d0-c39b-4b26-817f-011967d3440e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IPropertyDescriptionList
	{
		int GetCount();

		[return: MarshalAs(UnmanagedType.Interface)]
		IPropertyDescription GetAt(int index, [MarshalAs(UnmanagedType.LPStruct)] Guid riid);
	}
}
