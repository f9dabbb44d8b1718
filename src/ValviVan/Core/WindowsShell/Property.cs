using System;
using ValviVan.Core.WindowsPropertySystem;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// A property read from a property store, keyed by its <see cref="PropertyKey"/>; sorted by the
    /// key's text, as <see cref="NamedProperty"/> is by name.
    /// </summary>
    public sealed class Property : IComparable, IComparable<Property>
    {
        public Property(PropertyKey key)
        {
            Key = key;
        }

        public PropertyKey Key { get; }
        public object Value { get; set; }
        public bool IsValueValid { get; internal set; }

        public override string ToString() => Key.ToString();

        int IComparable.CompareTo(object obj) => CompareTo(obj as Property);

        public int CompareTo(Property other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            return string.Compare(ToString(), other.ToString(), StringComparison.Ordinal);
        }
    }
}
