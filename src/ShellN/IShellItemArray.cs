using ValviVan.Core;
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using SIATTRIBFLAGS = ValviVan.Core.Utilities.ShellUtilities.SIATTRIBFLAGS;

namespace ShellN
{
	/// <summary>
	/// The vtable order is BindToHandler, GetPropertyStore, GetPropertyDescriptionList,
	/// GetAttributes, GetCount, GetItemAt, EnumItems, and it must stay that way. Outputs typed as
	/// object arrive as IUnknown and must be cast to the interface named by riid. GetItemAt indexes
	/// run from zero to the GetCount result minus one, so an empty array has no valid index.
	/// keyType is passed by reference because the native parameter is a pointer to PROPERTYKEY.
	/// With PreserveSig, E_INVALIDARG or E_ACCESSDENIED come back as return values the caller must
	/// test, and the out parameters are not meaningful after a failure.
	/// </summary>
	[ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellItemArray
	{
		//	  HRESULT BindToHandler(
		//	  IBindCtx *pbc,
		//	  [in] REFGUID bhid,
		//	  [in] REFIID riid,
		//	  [out, iid_is(riid)] void **ppv
		//	);
		[PreserveSig]
		HRESULT BindToHandler(IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid, 
			[MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvOut);

		//	[input_sync] HRESULT GetPropertyStore 
		// ( 
		//		[in] GETPROPERTYSTOREFLAGS flags, 
		//		[in] REFIID riid, 
		//		[out, iid_is(riid)] void **ppv 
		//	);
		[PreserveSig]
		HRESULT GetPropertyStore(GETPROPERTYSTOREFLAGS flags, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
			[MarshalAs(UnmanagedType.IUnknown)] out object ppv);

		//	[input_sync] HRESULT GetPropertyDescriptionList 
		//		([in] REFPROPERTYKEY keyType, [in] REFIID riid, [out, iid_is(riid)] void **ppv ); 
		[PreserveSig]
		HRESULT GetPropertyDescriptionList(ref PropertyKey keyType, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
			[MarshalAs(UnmanagedType.IUnknown)] out object ppv);

		/// <summary>
		///  Gets the attributes that all items in the array have in common.
		/// </summary>
		/// <param name="AttribFlags"> the logical attribute flags - AND || OR</param>
		/// <param name="sfgaoMask"> a mask to filter the returned attributes</param>
		/// <param name="psfgaoAttribs"> [out] the filtered attributes that all items in the array have in common</param>
		/// <returns>S_OK: Success; check the values in psfgaoAttribs for details.
		///	E_INVALIDARG: One or more arguments are invalid.</returns>
		/// <remarks> The programmatic name of this method is GetAttributes. The documentation name is IShellItemArray::GetAttributes.</remarks>
		[PreserveSig]
		HRESULT GetAttributes(SIATTRIBFLAGS AttribFlags, SFGAO sfgaoMask, out SFGAO psfgaoAttribs);

		/// <summary>
		/// Gets the number of items in the array.
		/// </summary>
		/// <param name="pdwNumItems">[out]  int: The number of shell items in the array.</param>
		/// <returns>S_OK: Success </returns>
		[PreserveSig]
		HRESULT GetCount(out int pdwNumItems);

		/// <summary>
		/// Gets an item in the array.
		/// </summary>
		///<param name="dwIndex">[in]  The zero-based index of the sought item.</param>
		/// <param name="ppsi">[out] A pointer to a buffer that receives the address of the IShellItem interface.</param>
		/// <returns>
		///	S_OK: The index referred to an item in the item array and the method successfully returned the requested item.
		/// E_POINTER: ppsi is an invalid pointer.
		/// E_INVALIDARG: The specified index is out of range or references an item that is not present in the item array.
		/// </returns>
		/// <remarks>The programmatic name of this method is GetItemAt. The documentation name is IShellItemArray::GetItemAt.</remarks>
		[PreserveSig]
		HRESULT GetItemAt(int dwIndex, out IShellItem ppsi);

		/// <summary>
		/// Gets an enumerator for the items in the array.
		/// </summary>
		/// <param name="ppenumShellItems">[out]  An IEnumShellItems instance that enumerates the items in the array.</param>
		/// <returns>
		/// S_OK: Success
		/// E_ACCESSDENIED: Items in this array are from a restricted folder, such as C:\ProgramData, that the user does not have access to.
		/// </returns>
		/// <remarks>The programmatic name of this method is EnumItems. The documentation name is IShellItemArray::EnumItems.</remarks>
		[PreserveSig]
		HRESULT EnumItems(out IEnumShellItems ppenumShellItems);
	}
}
