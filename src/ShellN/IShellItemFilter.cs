using ValviVan.Core;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ShellN
{
	/// <summary>
	/// IncludeItem signals exclusion with S_FALSE, which is a success code, so PreserveSig is
	/// needed for the caller to see it.
	/// </summary>
	[ComImport, Guid("2659b475-eeb8-48b7-8f07-b378810f48cf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellItemFilter
	{
		// HRESULT IncludeItem([In] IShellItem* psi);
		[PreserveSig]
		HRESULT IncludeItem(IShellItem psi);

		//HRESULT GetEnumFlagsForItem([In] IShellItem* psi, [Out] SHCONTF* pgrfFlags)
		[PreserveSig]
		HRESULT GetEnumFlagsForItem(IShellItem psi, out uint pgrfFlags);
	}
}
