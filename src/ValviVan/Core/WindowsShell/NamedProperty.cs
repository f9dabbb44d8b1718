/*
 * Holds a named value of any type, sortable by name, and renders the value as text for display.
 */
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsPropertySystem;
using System;
using System.Linq;

namespace ValviVan.Core.WindowsShell
{
    public sealed class NamedProperty : IComparable, IComparable<NamedProperty>
    {
        // signature of a serialized property storage ("1SPS")
        private const Int32 SerializedPropertyStorageSignature = 0x53505331;

        public NamedProperty(String name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            Name = name;
        }

        public String Name { get; }
        public Object Value { get; set; }
        public Boolean IsValueValid { get; internal set; }

        public String ValueTypeName
        {
            get
            {
                return Value?.GetType().FullName;
            }
        }

        public String TextValue
        {
            get
            {
                if (Value is String text)
                {
                    return text;
                }

                if (Value is Byte[] bytes)
                {
                    // Example: take a 20-byte array whose bytes 4 to 7 are 31 53 50 53. On a
                    // little-endian machine ToInt32 gives the signature, so the bytes are
                    // deserialized as a property store and traced. A failed deserialization or an
                    // array of 8 bytes or fewer falls back to hex.
                    if (bytes.Length > 8 && BitConverter.ToInt32(bytes, 4) == SerializedPropertyStorageSignature)
                    {
                        MemoryPropertyStore store = MemoryPropertyStore.Deserialize(bytes, false);
                        if (store != null)
                        {
                            return store.Trace();
                        }
                    }
                    return Conversions.ToHexa(bytes, 512);
                }

                // Only one-dimensional arrays are joined. Other arrays, and null, go through
                // String.Format, which turns null into an empty string.
                if (Value is Array array && array.Rank == 1)
                {
                    return String.Join(" | ", array.OfType<Object>());
                }

                return String.Format("{0}", Value);
            }
        }

        public override String ToString()
        {
            return Name;
        }

        Int32 IComparable.CompareTo(Object obj)
        {
            return CompareTo(obj as NamedProperty);
        }

        /// <summary>
        /// Orders by Name using culture-sensitive comparison. A null other throws
        /// ArgumentNullException, and through IComparable so does any object that is not a
        /// NamedProperty.
        /// </summary>
        public Int32 CompareTo(NamedProperty other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            return ToString().CompareTo(other.ToString());
        }
    }
}
