namespace ValviVan.Core
{
	using System;
	using System.Collections.Generic;
	using ValviVan.Core.WindowsPropertySystem;

	/// <summary>
	/// The property values of a shell item, held in memory. Keys keep the order in which they were
	/// first set, which is the order Explorer enumerates them in.
	/// </summary>
	public class PropertyStore
	{
		/// <summary>
		/// The format id of the keys below, which the native proxy asks the server for.
		/// </summary>
		private static readonly Guid _formatId = new Guid("6c6e7c23-f79d-41c0-9e5c-e2f1b7b53075");

		/// <summary>
		/// A folder's view flags (<see cref="WindowsShell.FOLDERFLAGS"/>).
		/// </summary>
		public static readonly PropertyKey FolderFlags = new PropertyKey(_formatId, PropertyKey.PID_FIRST_USABLE);

		/// <summary>
		/// A folder's view mode (<see cref="WindowsShell.FOLDERLOGICALVIEWMODE"/>).
		/// </summary>
		public static readonly PropertyKey FolderViewMode = new PropertyKey(_formatId, PropertyKey.PID_FIRST_USABLE + 1);

		/// <summary>
		/// The class id, as a string, of the property sheet handler of the root folder.
		/// </summary>
		public static readonly PropertyKey PropSheetClsid = new PropertyKey(_formatId, PropertyKey.PID_FIRST_USABLE + 2);

		/// <summary>
		/// The file system path an item stands for.
		/// </summary>
		public static readonly PropertyKey FileSystemPath = new PropertyKey(_formatId, PropertyKey.PID_FIRST_USABLE + 3);

		/// <summary>
		/// The path to bind an item's moniker to, or an error code when the file is missing.
		/// </summary>
		public static readonly PropertyKey Moniker = new PropertyKey(_formatId, PropertyKey.PID_FIRST_USABLE + 4);

		/// <summary>
		/// Whether an item's content can be read as an IStream.
		/// </summary>
		public static readonly PropertyKey SupportsIStream = new PropertyKey(_formatId, PropertyKey.PID_FIRST_USABLE + 5);

		/// <summary>
		/// An item's association elements (the classes that give its verbs and handlers).
		/// </summary>
		public static readonly PropertyKey AssociationElements = new PropertyKey(_formatId, PropertyKey.PID_FIRST_USABLE + 6);

		// replaced in clones, so not readonly
		private object _lock = new object();
		private List<PropertyKey> _keys = new List<PropertyKey>();
		private Dictionary<PropertyKey, object> _values = new Dictionary<PropertyKey, object>();

		/// <summary>
		/// Gets the number of properties.
		/// </summary>
		public int Count
		{
			get
			{
				lock (_lock)
				{
					return _keys.Count;
				}
			}
		}

		/// <summary>
		/// Tries to get a property value; a property set to null is found with a null value.
		/// </summary>
		public virtual bool TryGetValue(PropertyKey key, out object value)
		{
			lock (_lock)
			{
				return _values.TryGetValue(key, out value);
			}
		}

		/// <summary>
		/// Gets a property value converted to <typeparamref name="T"/>, or <paramref name="defaultValue"/>
		/// if it's not set or can't be converted.
		/// </summary>
		public T GetValue<T>(PropertyKey key, T defaultValue = default)
		{
			return TryGetValue(key, out var value) ? Conversions.ChangeType(value, defaultValue) : defaultValue;
		}

		/// <summary>
		/// Sets a property value. A new key goes after the existing ones; a known key keeps its place.
		/// </summary>
		public virtual void SetValue(PropertyKey key, object value)
		{
			lock (_lock)
			{
				if (!_values.ContainsKey(key))
				{
					_keys.Add(key);
				}
				_values[key] = value;
			}
		}

		/// <summary>
		/// Tries to get the key at an index of the store's order.
		/// </summary>
		public bool TryGetAt(int index, out PropertyKey key)
		{
			lock (_lock)
			{
				if (index < 0 || index >= _keys.Count)
				{
					key = PropertyKey.Null;
					return false;
				}

				key = _keys[index];
				return true;
			}
		}

		/// <summary>
		/// Gets the index of a key in the store's order, or -1 if it's not set.
		/// </summary>
		public int GetIndex(PropertyKey key)
		{
			lock (_lock)
			{
				return _keys.IndexOf(key);
			}
		}

		/// <summary>
		/// Indicates whether a property can be written; this store accepts a value for any key.
		/// </summary>
		public virtual bool IsWritable(PropertyKey key)
		{
			return true;
		}

		/// <summary>
		/// Commits the values. Values set here are live at once, so there is nothing to save; a
		/// derived store that persists its values saves them here.
		/// </summary>
		public virtual void Commit()
		{
		}

		/// <summary>
		/// Creates a copy, of the same type, whose keys and values are independent of this store's.
		/// </summary>
		public PropertyStore Clone()
		{
			lock (_lock)
			{
				var clone = (PropertyStore)MemberwiseClone();
				clone._lock = new object();
				clone._keys = new List<PropertyKey>(_keys);
				clone._values = new Dictionary<PropertyKey, object>(_values);
				return clone;
			}
		}
	}
}
