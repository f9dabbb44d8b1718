using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using System;

namespace ValviVan.Core
{
    /// <summary>
    /// The association element is an helper class that creates the right instances to send to <see cref="Shell.AssocGetBestLauncher(AssociationElement[])"/>
    /// and to <see cref="Shell.AssocGetLaunchableCommands(AssociationElement[])"/>.
    /// </summary>
    public class AssociationElement : IEquatable<AssociationElement>
    {
        /// <summary>
        /// Initializes the instance using the specified association element type.
        /// </summary>
        /// <param name="type">The type of the element</param>
        private AssociationElement(ASSOCCLASS type) : this(type, null) { }

        /// <summary>
        /// Initializes the instance using the specified association element type and element.
        /// </summary>
        /// <param name="type">The type of the element</param>
        /// <param name="class">The class value to pass to <see cref="AssociationElement"/>'s <see cref="Class"/> property.</param>
        /// <exception cref="ArgumentException">When a <paramref name="class"/> parameter is null or empty and that the type is neither a folder nor a star.</exception>
        public AssociationElement(ASSOCCLASS type, string @class)
        {
            // After this check, Class can be null only when Type is ASSOCCLASS_FOLDER or
            // ASSOCCLASS_STAR.
            var cls = Conversions.Nullify(@class);
            if (cls == null && type != ASSOCCLASS.ASSOCCLASS_FOLDER && type != ASSOCCLASS.ASSOCCLASS_STAR)
            {
                throw new ArgumentException(null, nameof(@class));
            }
            Type = type;
            Class = cls;
        }

        /// <summary>
        /// Gets an value whose type is an <see cref="ASSOCCLASS"/> representing the chosen type for this instance.
        /// </summary>
        public ASSOCCLASS Type { get; }

        /// <summary>
        /// Gets the class provider id by this instance.
        /// </summary>
        public string Class { get; }

        /// <summary>
        /// Gets the element for all files.
        /// </summary>
        public static readonly AssociationElement Star = new AssociationElement(ASSOCCLASS.ASSOCCLASS_STAR);

        /// <summary>
        /// Gets the element for folders.
        /// </summary>
        public static readonly AssociationElement Folder = new AssociationElement(ASSOCCLASS.ASSOCCLASS_FOLDER);

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return Equals(obj as AssociationElement);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Must stay consistent with Equals. A null Class hashes by Type alone.
            if (Class == null)
            {
                return Type.GetHashCode();
            }
            return Type.GetHashCode() ^ Class.GetHashCode();
        }

        public virtual bool Equals(AssociationElement other)
        {
            if (other is null)
            {
                return false;
            }
            // String equality is ordinal and case-sensitive, so classes differing only in case are
            // different elements.
            return Type == other.Type && Class == other.Class;
        }

        public static bool operator ==(AssociationElement item1, AssociationElement item2)
        {
            if (item1 is null)
            {
                return item2 is null;
            }
            return item1.Equals(item2);
        }

        public static bool operator !=(AssociationElement item1, AssociationElement item2)
        {
            if (item1 is null)
            {
                return !(item2 is null);
            }
            return !item1.Equals(item2);
        }

        /// <summary>
        /// Example: Folder prints "ASSOCCLASS_FOLDER". An element with a class prints its type,
        /// then " -&gt; ", then the class.
        /// </summary>
        public override string ToString()
        {
            if (Class == null)
            {
                return Type.ToString();
            }
            return Type.ToString() + " -> " + Class;
        }
    }
}
