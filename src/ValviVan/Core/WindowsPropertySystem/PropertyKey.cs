using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsPropertySystem
{
	/// <summary>
	/// Defines a unique key for a Shell property.
	/// </summary>
	/// <remarks>
	/// http://msdn.microsoft.com/en-us/library/bb761781.aspx
	/// </remarks>
	public struct PropertyKey : IEquatable<PropertyKey>
	{
		/// <summary>
		/// Returns an HRESULT; FromString treats any nonzero value as failure. The struct is filled
		/// by ref as the native key, so FormatId must stay declared before Id and no other instance
		/// field may be added.
		/// </summary>
		[DllImport("propsys.dll", CharSet = CharSet.Unicode)]
		private static extern int PSPropertyKeyFromString(string pszString, ref PropertyKey pkey);

		/// <summary>
		/// Constant for to define the first usable property identifier.
		/// </summary>
		/// <remarks>
		/// http://msdn.microsoft.com/en-us/library/bb761792.aspx
		/// </remarks>
		public const int PID_FIRST_USABLE = 2;

		/// <summary>
		/// Constant for to define the first usable property identifier.
		/// </summary>
		public const int FirstUsableId = 2;

		/// <summary>
		/// Defines a null key, where <see cref="FormatId"/> is set to <see cref="System.Guid.Empty"/> and <see cref="Id"/> is set to 0.
		/// </summary>
		public static readonly PropertyKey Null = new PropertyKey(Guid.Empty, 0);

		/// <summary>
		/// Defines the format identifier of the folder column properties.
		/// </summary>
		public static readonly Guid PSGUID_FOLDER_COLUMNID = new Guid("9e5e05ac-1936-4a75-94f7-4704b8b01923");

		/// <summary>
		/// Gets the category part of the key.
		/// </summary>
		public Guid FormatId { get; private set; }

		/// <summary>
		/// Gets the property identifier.
		/// </summary>
		public int Id { get; private set; }

		/// <summary>
		/// Indicates whether this instance represents a null key where <see cref="FormatId"/> is set to <see cref="System.Guid.Empty"/> and <see cref="Id"/> is set to 0.
		/// </summary>
		public bool IsNull
		{
			get
			{
				// default(PropertyKey) also counts as Null.
				return FormatId == Guid.Empty && Id == 0;
			}
		}

		/// <summary>
		/// Initializes a new instance with a specified guid and id.
		/// </summary>
		/// <param name="formatId">Indicates the format guid.</param>
		/// <param name="id">Indicates the property id.</param>
		public PropertyKey(Guid formatId, int id)
			: this()
		{
			FormatId = formatId;
			Id = id;
		}

		/// <summary>
		/// Initializes a new instance with an array of bytes. 16 first bytes are the format guid, next 4 bytes an integer property id.
		/// </summary>
		/// <param name="data">Indicates the data representation.</param>
		public PropertyKey(byte[] data)
			: this()
		{
			if (data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}
			// Exactly 20 bytes are required: 16 for the guid and 4 for the id.
			if (data.Length != 20)
			{
				throw new ArgumentException(null, nameof(data));
			}

			FormatId = new Guid(data.Take(16).ToArray());
			// Reads bytes 16 to 19 in the machine's byte order.
			Id = BitConverter.ToInt32(data, 16);
		}

		/// <summary>
		/// Initializes a new instance from a canonical name (e.g. "System.DateModified") or a value string (e.g. "{F5124D66-AFCC-4865-A378-6B8637CD8DC2} 2").
		/// </summary>
		/// <param name="value">The canonical name or the value string.</param>
		/// <param name="throwOnError">Indicates if an exception should be thrown if key is invalid.</param>
		public static PropertyKey? FromString(string value, bool throwOnError = true)
		{
			// A null value returns null even when throwOnError is true.
			if (value == null)
			{
				return null;
			}

			var key = new PropertyKey();
			int result = PSPropertyKeyFromString(value, ref key);
			if (result != 0)
			{
				var description = PropertySystem.GetPropertyDescription(value, false);
				if (description != null)
				{
					return description.PropertyKey;
				}

				if (throwOnError)
				{
					// The exception carries the HRESULT returned by the native call.
					throw new Win32Exception(result);
				}
				return null;
			}

			return key;
		}

		/// <summary>
		/// Gets the canonical name (e.g. "System.DateModified").
		/// </summary>
		public string CanonicalName
		{
			get
			{
				return Description?.CanonicalName;
			}
		}

		/// <summary>
		/// Gets the property description.
		/// </summary>
		public PropertyDescription Description
		{
			get
			{
				// Looked up again on every access, and null when the key has no description, which
				// CanonicalName passes on.
				return PropertySystem.GetPropertyDescription(this, false);
			}
		}

		/// <summary>
		/// Returns the hash code (as the xor of property <see cref="FormatId"/> and integer property <see cref="Id"/> hash codes).
		/// </summary>
		public override int GetHashCode()
		{
			// Uses the same two fields that Equals compares, so equal keys always hash alike.
			return FormatId.GetHashCode() ^ Id;
		}

		/// <summary>
		/// Indicates if the current instance is equals to another one.
		/// </summary>
		public bool Equals(PropertyKey other)
		{
			// Boxes this and defers to Equals(object), so both overloads give the same answer.
			return other.Equals((object)this);
		}

		/// <summary>
		/// Indicates if the provided object is equals to the current instance.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (!(obj is PropertyKey))
			{
				return false;
			}

			var key = (PropertyKey)obj;
			return key.FormatId.Equals(FormatId) && key.Id == Id;
		}

		/// <summary>
		/// Format a property value for display.
		/// </summary>
		/// <param name="value">Indicates the value to format.</param>
		/// <param name="flags">Indicates the <see cref="PROPDESC_FORMAT_FLAGS"/> to use to format it.</param>
		public string FormatForDisplay(object value, PROPDESC_FORMAT_FLAGS flags)
		{
			var description = Description;
			if (description == null)
			{
				// Unknown keys fall back to plain formatting, and a null value gives an empty
				// string.
				return string.Format("{0}", value);
			}

			return description.FormatForDisplay(value, flags);
		}

		/// <summary>
		/// Tries to convert the specified property value to its canonical form.
		/// </summary>
		/// <param name="value">Indicates the value to coerce.</param>
		/// <param name="canonicalValue">The canonical value.</param>
		/// <returns>True indicates that coercition succedeed.</returns>
		public bool TryCoerceToCanonicalValue(object value, out object canonicalValue)
		{
			var description = Description;
			if (description == null)
			{
				// The out value must be assigned before returning, even on failure.
				canonicalValue = null;
				return false;
			}

			return description.TryCoerceToCanonicalValue(value, out canonicalValue);
		}

		/// <summary>
		/// Indicates if 2 instances are equal.
		/// </summary>
		public static bool operator ==(PropertyKey key1, PropertyKey key2)
		{
			return key1.Equals(key2);
		}

		/// <summary>
		/// Indicates if 2 instances are not equal.
		/// </summary>
		public static bool operator !=(PropertyKey key1, PropertyKey key2)
		{
			return !key1.Equals(key2);
		}

		/// <summary>
		/// Returns a value string (e.g. "{F5124D66-AFCC-4865-A378-6B8637CD8DC2} 2").
		/// </summary>
		public string ToValueString()
		{
			// "B" gives the braced guid, followed by one space and the decimal id, which is the
			// value-string form FromString documents.
			return this.FormatId.ToString("B") + " " + Id.ToString();
		}

		/// <summary>
		/// Returns a value string (e.g. "{F5124D66-AFCC-4865-A378-6B8637CD8DC2} 2").
		/// </summary>
		public override string ToString()
		{
			return ToValueString();
		}
	}
}
