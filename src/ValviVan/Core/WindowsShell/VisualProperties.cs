using System.ComponentModel;
using ShellN;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Wraps the visual properties (IVisualProperties) of a shell view.
    /// </summary>
    public class VisualProperties
    {
        private readonly IVisualProperties _properties;

        internal VisualProperties(IVisualProperties properties)
        {
            _properties = properties;
        }

        [Browsable(false)]
        public object NativeObject => _properties;
    }
}
