/*
 * Holds one view column's settings, keyed by a property key. Each of the five value setters also
 * sets HasChanged. IsDeleted and IsNew can only be set inside the assembly.
 */
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// A column of a shell view (the view's CM_COLUMNINFO). Setting a value marks it changed.
    /// </summary>
    public sealed class ShellColumn
    {
        private string _name;
        private CM_STATE _state;
        private int _width;
        private int _defaultWidth;
        private int _idealWidth;

        public ShellColumn(PropertyKey propertyKey)
        {
            PropertyKey = propertyKey;
        }

        public PropertyKey PropertyKey { get; }
        public string Name { get => _name; set { _name = value; HasChanged = true; } }
        public CM_STATE State { get => _state; set { _state = value; HasChanged = true; } }
        public int Width { get => _width; set { _width = value; HasChanged = true; } }
        public int DefaultWidth { get => _defaultWidth; set { _defaultWidth = value; HasChanged = true; } }
        public int IdealWidth { get => _idealWidth; set { _idealWidth = value; HasChanged = true; } }
        /// <summary>
        /// Setting a column value turns this on but never off. It stays true until it is set to
        /// false directly.
        /// </summary>
        public bool HasChanged { get; set; }
        public bool IsDeleted { get; internal set; }
        public bool IsNew { get; internal set; }

        /// <summary>
        /// A column whose Name is null prints as the key followed by a single space.
        /// </summary>
        public override string ToString() => PropertyKey + " " + Name;
    }
}
