using System;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.WindowsPropertySystem
{
	/// <summary>
	/// The description of a property registered with the Windows property system. Two descriptions
	/// are equal when their property keys are.
	/// </summary>
	public sealed class PropertyDescription : IEquatable<PropertyDescription>
	{
		private readonly IPropertyDescription _description;

		internal PropertyDescription(IPropertyDescription description)
		{
			_description = description;
			_description.GetPropertyKey(out var key);
			PropertyKey = key;
			CanonicalName = _description.GetCanonicalName();
		}

		/// <summary>
		/// Gets the property key.
		/// </summary>
		public PropertyKey PropertyKey { get; }

		/// <summary>
		/// Gets the canonical name (e.g. "System.DateModified").
		/// </summary>
		public string CanonicalName { get; }

		/// <summary>
		/// Gets the default state of a column showing this property.
		/// </summary>
		public SHCOLSTATE ColumnState => _description.GetColumnState();

		/// <summary>
		/// Formats a property value for display, the way Explorer shows it.
		/// </summary>
		/// <param name="value">The value to format.</param>
		/// <param name="flags">The <see cref="PROPDESC_FORMAT_FLAGS"/> to use.</param>
		public string FormatForDisplay(object value, PROPDESC_FORMAT_FLAGS flags)
		{
			using (var pv = new PropVariant(value))
			{
				return _description.FormatForDisplay(pv, flags);
			}
		}

		/// <summary>
		/// Tries to convert a value to the canonical form of this property (its type, range or
		/// enumeration; a string may come back truncated).
		/// </summary>
		/// <param name="value">The value to coerce.</param>
		/// <param name="canonicalValue">The canonical value, or null when coercion failed.</param>
		/// <returns>True if coercion succeeded.</returns>
		public bool TryCoerceToCanonicalValue(object value, out object canonicalValue)
		{
			using (var pv = new PropVariant(value))
			{
				if (_description.CoerceToCanonicalValue(pv) < 0)
				{
					canonicalValue = null;
					return false;
				}

				canonicalValue = pv.Value;
				return true;
			}
		}

		/// <summary>
		/// Returns the canonical name.
		/// </summary>
		public override string ToString() => CanonicalName;

		public override int GetHashCode() => PropertyKey.GetHashCode();

		public override bool Equals(object obj) => Equals(obj as PropertyDescription);

		public bool Equals(PropertyDescription other) => other is object && other.PropertyKey == PropertyKey;

		public static bool operator ==(PropertyDescription description1, PropertyDescription description2) =>
			description1 is null ? description2 is null : description1.Equals(description2);

		public static bool operator !=(PropertyDescription description1, PropertyDescription description2) => !(description1 == description2);
	}
}
