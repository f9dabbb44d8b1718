using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ShellN;

namespace ValviVan.Core.WindowsPropertySystem
{
	/// <summary>
	/// An in-memory property store of the Windows property system (PSCreateMemoryPropertyStore).
	/// </summary>
	public sealed class MemoryPropertyStore
	{
		[DllImport("propsys.dll")]
		internal static extern HRESULT PSCreateMemoryPropertyStore([MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IPropertyStore ppv);

		private readonly IPropertyStore _store;

		private MemoryPropertyStore(IPropertyStore store)
		{
			_store = store;
		}

		/// <summary>
		/// Loads a serialized property storage (SERIALIZEDPROPSTORAGE, the "1SPS" format) into a new
		/// store.
		/// </summary>
		/// <param name="bytes">The serialized storage.</param>
		/// <param name="throwOnError">Indicates if an exception is thrown when the bytes can't be loaded; otherwise null is returned.</param>
		public static MemoryPropertyStore Deserialize(byte[] bytes, bool throwOnError = true)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException(nameof(bytes));
			}

			if (PSCreateMemoryPropertyStore(typeof(IPropertyStore).GUID, out var store).ThrowOnError(throwOnError) < 0)
			{
				return null;
			}

			if (((IPersistSerializedPropStorage)store).SetPropertyStorage(bytes, bytes.Length).ThrowOnError(throwOnError) < 0)
			{
				return null;
			}
			return new MemoryPropertyStore(store);
		}

		/// <summary>
		/// Lists the properties, one "name = value" line each (the canonical name, or the key when
		/// the property has no description; array items joined with " | ").
		/// </summary>
		public string Trace()
		{
			var sb = new StringBuilder();
			foreach (var property in _store.GetProperties())
			{
				var value = property.Value is Array array && array.Rank == 1 ? string.Join(" | ", array.Cast<object>()) : string.Format("{0}", property.Value);
				sb.Append(property.Key.CanonicalName ?? property.Key.ToString()).Append(" = ").AppendLine(value);
			}
			return sb.ToString();
		}

		[ComImport, Guid("e318ad57-0aa0-450f-aca5-6fab7103d917"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IPersistSerializedPropStorage
		{
			// PERSIST_SPROPSTORE_FLAGS
			[PreserveSig]
			HRESULT SetFlags(int flags);

			[PreserveSig]
			HRESULT SetPropertyStorage([MarshalAs(UnmanagedType.LPArray)] byte[] psps, int cb);
		}
	}
}
