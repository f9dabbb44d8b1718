using ValviVan.Core;
using ValviVan.Core.WindowsShell;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;

namespace ShellN
{
	/// <summary>
	/// Members are in native vtable order. GetDisplayName returns a string allocated by the COM
	/// task allocator; the marshaler copies it into a managed string and frees the native copy.
	/// Because of PreserveSig, Compare reports different items as S_FALSE instead of throwing, and
	/// piOrder gives their ordering.
	/// </summary>
	[ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellItem
	{
		//	  HRESULT BindToHandler(
		//	  IBindCtx *pbc,
		//	  [in] REFGUID bhid,
		//	  [in] REFIID riid,
		//	  [out, iid_is(riid)] void **ppv
		//	);
		[PreserveSig]
		HRESULT BindToHandler(IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid, 
			[MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

		//	[input_sync] HRESULT GetParent
		// ( 
		//		[out] IShellItem  **ppsi 
		//	);
		[PreserveSig]
		HRESULT GetParent(out IShellItem ppsi);

		//	[local] HRESULT GetDisplayName 
		//	( 
		//		[in] SIGDN sigdnName, 
		//		[out] /* [string] */ /* [annotation] */  _Outptr_result_nullonfailure_  PWSTR *ppszName 
		//	);
		[PreserveSig]
		HRESULT GetDisplayName(SIGDN sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);

		//	[local] HRESULT GetAttributes 
		//	(
		//		[in] SFGAOF sfgaoMask, 
		//		[out] /* [annotation] */ _Out_ SFGAOF *psfgaoAttribs 
		//		); 
		[PreserveSig]
		HRESULT GetAttributes(SFGAO sfgaoMask, out SFGAO psfgaoAttribs);

		//	[local] HRESULT Compare 
		//	( 
		//		[in] IShellItem *psi, 
		//		[in] SICHINTF hint, 
		//		[annotation][out] __out int *piOrder ); 
		[PreserveSig]
		HRESULT Compare(IShellItem psi, SICHINTF hint,
			out int piOrder);
	}
}
