using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValviVan.Core.WindowsPropertySystem
{
	/// <summary>
	/// Implements a list of (<see cref="PropertyDescription"/>, <see cref="PROPDESC_VIEW_FLAGS"/>) couples that can be converted to a PropList string.
	/// </summary>
	public sealed class PropertyDescriptionList :
		ICollection<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>>,
		IPropVariantConvertible
	{
		/// <summary>
		/// Insertion order is kept, and ToString emits the items in this order. Add keeps one entry
		/// per description: adding one again drops the old entry, stores the new flags, and moves
		/// it to the end.
		/// </summary>
		private readonly List<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>> _list;
		public const string Prefix = "prop:";

		/// <summary>
		/// Creates an empty list of properties.
		/// </summary>
		public PropertyDescriptionList()
			: this((string)null)
		{
		}

		/// <summary>
		/// Creates a list of properties from a prop list string, like: "prop:System.ItemPathDisplay;System.DateModified".
		/// </summary>
		/// <remarks>
		/// The "prop:" part can be omitted.
		/// </remarks>
		/// <param name="propList">A prop list string.</param>
		/// <param name="throwOnError">Indicates if an exception should be thrown if a property is invalid.</param>
		public PropertyDescriptionList(string propList, bool throwOnError = false)
		{
			// Every other constructor reaches this line through the parameterless one, so _list
			// exists before any AddRange call.
			_list = PropertySystem.GetPropertyDescriptionList(propList, throwOnError);
		}

		/// <summary>
		/// Creates a list of properties from an array of <see cref="PropertyKey"/>.
		/// </summary>
		/// <param name="keys">Indicates the list of properties as an array of <see cref="PropertyKey"/>.</param>
		public PropertyDescriptionList(params PropertyKey[] keys)
			: this(keys, PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
		{
		}

		/// <summary>
		/// Creates a list of properties from an array of <see cref="PropertyKey"/> with the specified <see cref="PROPDESC_VIEW_FLAGS"/> flags.
		/// </summary>
		/// <param name="flags">Indicates the  <see cref="PROPDESC_VIEW_FLAGS"/> flags to apply to all the items.</param>
		/// <param name="keys">Indicates the list of properties as an array of <see cref="PropertyKey"/>.</param>
		public PropertyDescriptionList(PROPDESC_VIEW_FLAGS flags, params PropertyKey[] keys)
			: this((IEnumerable<PropertyKey>)keys, flags)
		{
		}

		/// <summary>
		/// Creates a list of properties from a list of <see cref="PropertyKey"/>.
		/// </summary>
		/// <param name="keys">Indicates the list of properties as a list of <see cref="PropertyKey"/>.</param>
		/// <param name="flags">Indicates the  <see cref="PROPDESC_VIEW_FLAGS"/> flags to apply to all the items.</param>
		public PropertyDescriptionList(IEnumerable<PropertyKey> keys, PROPDESC_VIEW_FLAGS flags = PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
			: this()
		{
			// Keys with no matching description are skipped rather than rejected.
			AddRange(keys, flags);
		}

		/// <summary>
		/// Creates a list of properties from an array of <see cref="PropertyDescription"/>.
		/// </summary>
		/// <param name="properties">Indicates the list of properties as an array of <see cref="PropertyDescription"/>.</param>
		public PropertyDescriptionList(params PropertyDescription[] properties)
			: this(properties, PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
		{
		}

		/// <summary>
		/// Creates a list of properties from an array of <see cref="PropertyDescription"/> with the specified <see cref="PROPDESC_VIEW_FLAGS"/> flags.
		/// </summary>
		/// <param name="flags">Indicates the  <see cref="PROPDESC_VIEW_FLAGS"/> flags to apply to all the items.</param>
		/// <param name="properties">Indicates the list of properties as an array of <see cref="PropertyDescription"/>.</param>
		public PropertyDescriptionList(PROPDESC_VIEW_FLAGS flags, params PropertyDescription[] properties)
			: this((IEnumerable<PropertyDescription>)properties, flags)
		{
		}

		/// <summary>
		/// Creates a list of properties from a list of <see cref="PropertyDescription"/>.
		/// </summary>
		/// <param name="properties">Indicates the list of properties as a list of <see cref="PropertyDescription"/>.</param>
		public PropertyDescriptionList(IEnumerable<PropertyDescription> properties)
			: this(properties, PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
		{
		}

		/// <summary>
		/// Creates a list of properties from a list of <see cref="PropertyDescription"/> with the specified <see cref="PROPDESC_VIEW_FLAGS"/> flags.
		/// </summary>
		/// <param name="properties">Indicates the list of properties as a list of <see cref="PropertyDescription"/>.</param>
		/// <param name="flags">Indicates the  <see cref="PROPDESC_VIEW_FLAGS"/> flags to apply to all the items.</param>
		public PropertyDescriptionList(IEnumerable<PropertyDescription> properties, PROPDESC_VIEW_FLAGS flags = PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
			: this()
		{
			AddRange(properties, flags);
		}

		/// <summary>
		/// Gets the number of items.
		/// </summary>
		public int Count
		{
			get
			{
				return _list.Count;
			}
		}

		/// <summary>
		/// Clears the list.
		/// </summary>
		public void Clear()
		{
			_list.Clear();
		}

		/// <summary>
		/// Returns an enumerator to iterate on the list items.
		/// </summary>
		public IEnumerator<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		/// <summary>
		/// Adds a property from a <see cref="PropertyKey"/> with specified <see cref="PROPDESC_VIEW_FLAGS"/>. If already exists merges the flags.
		/// </summary>
		/// <param name="key">Indicates the property key.</param>
		/// <param name="flags">Indicates the <see cref="PROPDESC_VIEW_FLAGS"/> to join to the item.</param>
		public void Add(PropertyKey key, PROPDESC_VIEW_FLAGS flags = PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
		{
			// Passes true, unlike AddRange, which passes false and skips keys with no description.
			Add(PropertySystem.GetPropertyDescription(key, true), flags);
		}

		/// <summary>
		/// Adds a property from its canonical name with specified <see cref="PROPDESC_VIEW_FLAGS"/>. If already exists merges the flags.
		/// </summary>
		/// <param name="propertyCanonicalName">Indicates the canonical name (e.g. "System.DateModified").</param>
		/// <param name="flags">Indicates the <see cref="PROPDESC_VIEW_FLAGS"/> to join to the item.</param>
		public void Add(string propertyCanonicalName, PROPDESC_VIEW_FLAGS flags = PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
		{
			if (propertyCanonicalName == null)
			{
				throw new ArgumentNullException(nameof(propertyCanonicalName));
			}
			Add(PropertySystem.GetPropertyDescription(propertyCanonicalName, true), flags);
		}

		/// <summary>
		/// Adds a property from a <see cref="PropertyDescription"/> with specified <see cref="PROPDESC_VIEW_FLAGS"/>. If already exists merges the flags.
		/// </summary>
		/// <param name="property">Indicates the property description.</param>
		/// <param name="flags">Indicates the <see cref="PROPDESC_VIEW_FLAGS"/> to join to the item.</param>
		public void Add(PropertyDescription property, PROPDESC_VIEW_FLAGS flags = PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
		{
			if (property == null)
			{
				throw new ArgumentNullException(nameof(property));
			}

			// Matching uses PropertyDescription's == operator. The earlier flags are not combined
			// with the new ones; they are replaced.
			var existing = _list.FirstOrDefault(p => p.Item1 == property);
			if (existing != null)
			{
				_list.Remove(existing);
			}

			// Appended last, so re-adding a property moves it to the end of the prop list.
			_list.Add(new Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>(property, flags));
		}

		/// <summary>
		/// Removes an item from a <see cref="PropertyDescription"/>.
		/// </summary>
		/// <param name="property">Indicates the property key.</param>
		/// <returns></returns>
		public bool Remove(PropertyDescription property)
		{
			if (property == null)
			{
				throw new ArgumentNullException(nameof(property));
			}

			var existing = _list.FirstOrDefault(p => p.Item1 == property);
			// Short-circuits, so Remove is only called when a matching entry was found.
			return existing != null && _list.Remove(existing);
		}

		/// <summary>
		/// Adds a list of properties to the existing items.
		/// </summary>
		/// <param name="keys">The list of properties to add as an array.</param>
		public void AddRange(params PropertyKey[] keys)
		{
			AddRange((IEnumerable<PropertyKey>)keys);
		}

		/// <summary>
		/// Adds a list of properties to the existing items.
		/// </summary>
		/// <param name="flags"><see cref="PROPDESC_VIEW_FLAGS"/> to apply to all the items.</param>
		/// <param name="keys">The list of properties to add as an array.</param>
		public void AddRange(PROPDESC_VIEW_FLAGS flags, params PropertyKey[] keys)
		{
			AddRange(keys, flags);
		}

		/// <summary>
		/// Adds a list of properties to the existing items.
		/// </summary>
		/// <param name="keys">The list of properties to add as an enumeration of <see cref="PropertyKey"/>.</param>
		/// <param name="flags"><see cref="PROPDESC_VIEW_FLAGS"/> to apply to all the items.</param>
		public void AddRange(IEnumerable<PropertyKey> keys, PROPDESC_VIEW_FLAGS flags = PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
		{
			// A null sequence, including a null params array, is a no-op here, while Add throws on
			// a null item.
			if (keys == null)
			{
				return;
			}

			foreach (var key in keys)
			{
				// Unknown keys are dropped silently, so the list can end up shorter than the
				// input.
				var description = PropertySystem.GetPropertyDescription(key, false);
				if (description != null)
				{
					Add(description, flags);
				}
			}
		}

		/// <summary>
		/// Adds a list of properties to the existing items.
		/// </summary>
		/// <param name="properties">The list of properties to add as an array.</param>
		public void AddRange(params PropertyDescription[] properties)
		{
			AddRange((IEnumerable<PropertyDescription>)properties);
		}

		/// <summary>
		/// Adds a list of properties to the existing items.
		/// </summary>
		/// <param name="flags"><see cref="PROPDESC_VIEW_FLAGS"/> to apply to all the items.</param>
		/// <param name="properties">The list of properties to add as an array.</param>
		public void AddRange(PROPDESC_VIEW_FLAGS flags, params PropertyDescription[] properties)
		{
			AddRange(properties, flags);
		}

		/// <summary>
		/// Adds a list of properties to the existing items.
		/// </summary>
		/// <param name="properties">The list of properties to add as an enumeration of <see cref="PropertyDescription"/>.</param>
		/// <param name="flags"><see cref="PROPDESC_VIEW_FLAGS"/> to apply to all the items.</param>
		public void AddRange(IEnumerable<PropertyDescription> properties, PROPDESC_VIEW_FLAGS flags = PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
		{
			if (properties == null)
			{
				return;
			}

			foreach (var key in properties)
			{
				// A null element makes Add throw, and the elements before it stay added.
				Add(key, flags);
			}
		}

		/// <summary>
		/// Gets a min flag string for the specified flags.
		/// </summary>
		/// <param name="flags">Indicates the <see cref="PROPDESC_VIEW_FLAGS"/> to join to the item.</param>
		public static string GetFlagString(PROPDESC_VIEW_FLAGS flags = PROPDESC_VIEW_FLAGS.PDVF_DEFAULT)
		{
			// Stays null when no recognised flag is set. StringBuilder.Append then adds nothing,
			// so the name is written bare.
			string result = null;

			// The list digit is written only when the secondary flag is set, and always before any
			// symbol. Primary alone writes no digit. Example: primary, secondary, show-by-default
			// and right-align together give "0/".
			if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_SHOWINSECONDARYLIST))
			{
				if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_SHOWINPRIMARYLIST))
				{
					// both primary and secondary
					if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_SHOWBYDEFAULT))
					{
						// default primary and secondary
						result += "0";
					}
					else
					{
						// not default primary and secondary
						result += "1";
					}
				}
				else
				{
					// secondary only
					result += "2";
				}
			}
			// The symbols follow in this fixed order, one per flag, so combined flags always give
			// the same string.
			if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_FILLAREA))
			{
				result += "#";
			}
			if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_BEGINNEWGROUP))
			{
				result += "^";
			}
			if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_RIGHTALIGN))
			{
				result += "/";
			}
			if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_CENTERALIGN))
			{
				result += "|";
			}
			if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_HIDELABEL))
			{
				result += "~";
			}
			if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_SHOWONLYIFPRESENT))
			{
				result += "*";
			}
			if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_HIDDEN))
			{
				result += "?";
			}
			if (flags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_SORTDESCENDING))
			{
				result += "-";
			}

			// Returns null, not an empty string, when nothing matched.
			return result;
		}

		/// <summary>
		/// Converts the list of properties as a prop list string, like: "prop:System.ItemPathDisplay;System.DateModified".
		/// </summary>
		public override string ToString()
		{
			// An empty list gives just "prop:".
			var sb = new StringBuilder();
			foreach (var item in _list)
			{
				// Separator goes before every item except the first, so there is no trailing ';'.
				if (sb.Length > 0)
				{
					sb.Append(';');
				}
				// The flag prefix comes right before the name. Example: [(ItemNameDisplay, "0"),
				// (Size, none)] gives "prop:0System.ItemNameDisplay;System.Size".
				sb.Append(GetFlagString(item.Item2));
				sb.Append(item.Item1.CanonicalName);
			}

			return Prefix + sb.ToString();
		}

		#region Explicit interface implementations

		/// <summary>
		/// Unlike the public Add, this skips the replace-and-move step, so the same description can
		/// end up in the list twice.
		/// </summary>
		void ICollection<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>>.Add(Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS> item)
		{
			_list.Add(item);
		}

		bool ICollection<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>>.Contains(Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS> item)
		{
			// Tuple equality compares both parts, so an entry with the same description but other
			// flags is not found.
			return _list.Contains(item);
		}

		void ICollection<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>>.CopyTo(Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>[] array, int arrayIndex)
		{
			_list.CopyTo(array, arrayIndex);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		bool ICollection<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>>.Remove(Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS> item)
		{
			// Needs an exact description-and-flags match; use Remove(PropertyDescription) to
			// remove by description alone.
			return _list.Remove(item);
		}

		object IPropVariantConvertible.GetValue()
		{
			// The property value is the prop list string built by ToString.
			return ToString();
		}

		bool ICollection<Tuple<PropertyDescription, PROPDESC_VIEW_FLAGS>>.IsReadOnly
		{
			get
			{
				return false;
			}
		}

		#endregion
	}
}
