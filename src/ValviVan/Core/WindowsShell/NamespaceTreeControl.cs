using System.ComponentModel;
using ShellN;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Wraps the navigation pane tree (INameSpaceTreeControl) of an Explorer window.
    /// </summary>
    public class NamespaceTreeControl
    {
        private readonly INameSpaceTreeControl _control;

        internal NamespaceTreeControl(INameSpaceTreeControl control)
        {
            _control = control;
        }

        [Browsable(false)]
        public object NativeObject => _control;
    }
}
