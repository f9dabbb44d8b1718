using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.WindowsPropertySystem
{
	/// <summary>
	/// The property system's description of a property (propsys.h), in vtable order up to
	/// FormatForDisplay. Failures throw, except for CoerceToCanonicalValue.
	/// </summary>
	[ComImport, Guid("6f79d558-3e96-4549-a1d1-7d75d2288814"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IPropertyDescription
	{
		void GetPropertyKey(out PropertyKey pkey);

		[return: MarshalAs(UnmanagedType.LPWStr)]
		string GetCanonicalName();

		PropertyType GetPropertyType();

		[return: MarshalAs(UnmanagedType.LPWStr)]
		string GetDisplayName();

		[return: MarshalAs(UnmanagedType.LPWStr)]
		string GetEditInvitation();

		// PROPDESC_TYPE_FLAGS
		int GetTypeFlags(int mask);

		PROPDESC_VIEW_FLAGS GetViewFlags();

		int GetDefaultColumnWidth();

		PROPDESC_DISPLAYTYPE GetDisplayType();

		SHCOLSTATE GetColumnState();

		// PROPDESC_GROUPING_RANGE
		int GetGroupingRange();

		// PROPDESC_RELATIVEDESCRIPTION_TYPE
		int GetRelativeDescriptionType();

		void GetRelativeDescription([MarshalAs(UnmanagedType.LPStruct)] PropVariant propvar1, [MarshalAs(UnmanagedType.LPStruct)] PropVariant propvar2, [MarshalAs(UnmanagedType.LPWStr)] out string desc1, [MarshalAs(UnmanagedType.LPWStr)] out string desc2);

		PROPDESC_SORTDESCRIPTION GetSortDescription();

		[return: MarshalAs(UnmanagedType.LPWStr)]
		string GetSortDescriptionLabel([MarshalAs(UnmanagedType.Bool)] bool descending);

		// PROPDESC_AGGREGATION_TYPE
		int GetAggregationType();

		// PROPDESC_CONDITION_TYPE, CONDITION_OPERATION
		void GetConditionType(out int conditionType, out int defaultOperation);

		[return: MarshalAs(UnmanagedType.IUnknown)]
		object GetEnumTypeList([MarshalAs(UnmanagedType.LPStruct)] Guid riid);

		/// <summary>
		/// Returns S_OK, INPLACE_S_TRUNCATED, or an error code after which the variant is empty.
		/// </summary>
		[PreserveSig]
		int CoerceToCanonicalValue([In, Out, MarshalAs(UnmanagedType.LPStruct)] PropVariant propvar);

		[return: MarshalAs(UnmanagedType.LPWStr)]
		string FormatForDisplay([MarshalAs(UnmanagedType.LPStruct)] PropVariant propvar, PROPDESC_FORMAT_FLAGS flags);
	}
}
