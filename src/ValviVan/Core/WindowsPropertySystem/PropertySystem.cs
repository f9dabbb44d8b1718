using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.WindowsPropertySystem
{
	/// <summary>
	/// Access to the Windows property system (propsys): property descriptions, prop lists and the
	/// properties of file system items.
	/// </summary>
	public static class PropertySystem
	{
		[DllImport("propsys.dll")]
		private static extern ShellN.HRESULT PSGetPropertyDescription(ref PropertyKey propkey, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IPropertyDescription ppv);

		[DllImport("propsys.dll", CharSet = CharSet.Unicode)]
		private static extern ShellN.HRESULT PSGetPropertyDescriptionByName(string pszCanonicalName, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IPropertyDescription ppv);

		[DllImport("propsys.dll", CharSet = CharSet.Unicode)]
		private static extern ShellN.HRESULT PSGetPropertyDescriptionListFromString(string pszPropList, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IPropertyDescriptionList ppv);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern ShellN.HRESULT SHGetPropertyStoreFromParsingName(string pszPath, IntPtr pbc, GETPROPERTYSTOREFLAGS flags, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out ShellN.IPropertyStore ppv);

		/// <summary>
		/// Gets the description of a property from its key.
		/// </summary>
		/// <param name="key">The property key.</param>
		/// <param name="throwOnError">Indicates if an exception is thrown when the key has no description; otherwise null is returned.</param>
		public static PropertyDescription GetPropertyDescription(PropertyKey key, bool throwOnError = true)
		{
			if (PSGetPropertyDescription(ref key, typeof(IPropertyDescription).GUID, out var description).ThrowOnError(throwOnError) < 0)
			{
				return null;
			}
			return new PropertyDescription(description);
		}

		/// <summary>
		/// Gets the description of a property from its canonical name (e.g. "System.DateModified").
		/// </summary>
		/// <param name="canonicalName">The canonical name.</param>
		/// <param name="throwOnError">Indicates if an exception is thrown when the name is unknown; otherwise null is returned.</param>
		public static PropertyDescription GetPropertyDescription(string canonicalName, bool throwOnError = true)
		{
			if (canonicalName == null)
			{
				throw new ArgumentNullException(nameof(canonicalName));
			}

			if (PSGetPropertyDescriptionByName(canonicalName, typeof(IPropertyDescription).GUID, out var description).ThrowOnError(throwOnError) < 0)
			{
				return null;
			}
			return new PropertyDescription(description);
		}

		/// <summary>
		/// Parses a prop list string (e.g. "prop:~System.ItemNameDisplay;System.Size", where "prop:"
		/// may be omitted) into its descriptions, each with the view flags the string gives it.
		/// </summary>
		/// <param name="propList">The prop list string; null gives an empty list.</param>
		/// <param name="throwOnError">Indicates if an exception is thrown when the string can't be parsed; otherwise an empty list is returned.</param>
		public static List<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>> GetPropertyDescriptionList(string propList, bool throwOnError = true)
		{
			var list = new List<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>>();
			if (propList == null)
			{
				return list;
			}

			if (!propList.StartsWith(PropertyDescriptionList.Prefix, StringComparison.OrdinalIgnoreCase))
			{
				propList = PropertyDescriptionList.Prefix + propList;
			}

			if (PSGetPropertyDescriptionListFromString(propList, typeof(IPropertyDescriptionList).GUID, out var descriptions).ThrowOnError(throwOnError) < 0)
			{
				return list;
			}

			int count = descriptions.GetCount();
			for (int i = 0; i < count; i++)
			{
				// a description taken from a list reports the view flags written in the string
				var description = descriptions.GetAt(i, typeof(IPropertyDescription).GUID);
				list.Add(Tuple.Create(new PropertyDescription(description), description.GetViewFlags()));
			}
			return list;
		}

		/// <summary>
		/// Reads a property of a file system item through the shell's property store for its path.
		/// </summary>
		/// <param name="path">The item's path.</param>
		/// <param name="throwOnError">Indicates if an exception is thrown on failure; otherwise false is returned.</param>
		/// <param name="key">The property key.</param>
		/// <param name="value">The value (possibly VT_EMPTY) that the caller disposes, or null on failure.</param>
		public static bool TryGetPathProperty(string path, bool throwOnError, PropertyKey key, out PropVariant value)
		{
			if (path == null)
			{
				throw new ArgumentNullException(nameof(path));
			}

			value = null;
			if (SHGetPropertyStoreFromParsingName(path, IntPtr.Zero, GETPROPERTYSTOREFLAGS.GPS_DEFAULT, typeof(ShellN.IPropertyStore).GUID, out var store).ThrowOnError(throwOnError) < 0)
			{
				return false;
			}

			try
			{
				var pv = new PropVariant();
				if (store.GetValue(ref key, pv).ThrowOnError(throwOnError) < 0)
				{
					return false;
				}
				value = pv;
				return true;
			}
			finally
			{
				// the store may keep the file open
				Marshal.ReleaseComObject(store);
			}
		}

		/// <summary>
		/// A bag of named VARIANT values (oaidl.h), such as a view state bag or a bind context's
		/// property bag.
		/// </summary>
		[ComImport, Guid("55272a00-42cb-11ce-8135-00aa004bb851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		internal interface IPropertyBag
		{
			[PreserveSig]
			ShellN.HRESULT Read([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, out object pVar, IntPtr pErrorLog);

			[PreserveSig]
			ShellN.HRESULT Write([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, ref object pVar);
		}
	}
}
