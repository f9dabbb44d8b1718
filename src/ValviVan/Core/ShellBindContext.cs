using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using BIND_OPTS = System.Runtime.InteropServices.ComTypes.BIND_OPTS;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// The bind context of a parse request.
    /// </summary>
    public sealed class ShellBindContext
    {
        /// <summary>
        /// A null bind context gives the default mode, STGM_READ.
        /// </summary>
        internal ShellBindContext(IBindCtx bindContext)
        {
            if (bindContext != null)
            {
                var options = new BIND_OPTS { cbStruct = Marshal.SizeOf<BIND_OPTS>() };
                bindContext.GetBindOptions(ref options);
                Mode = (STGM)options.grfMode;
            }
        }

        /// <summary>
        /// Gets the access mode asked for, e.g. STGM_CREATE when the item is about to be created.
        /// </summary>
        public STGM Mode { get; }
    }
}
