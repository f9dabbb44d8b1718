/*
 * Describes one menu command invocation, which ShellMenu.Invoke passes to menu and item handlers.
 * The invoking code fills the internal setters, and handlers report the outcome through HResult,
 * the only public setter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    public sealed class ShellMenuInvokeEventArgs : EventArgs
    {
        internal ShellMenuInvokeEventArgs()
        {
            // Starts as a failure value rather than S_OK, so Invoke treats the command as
            // unhandled unless a handler sets S_OK.
            HResult = unchecked((Int32)0x80004001);
        }

        public ShellFolder Folder { get; internal set; }

        public DFM_CMD Command { get; internal set; }

        public ShellMenuItem MenuItem { get; internal set; }

        public IntPtr HwndOwner { get; internal set; }

        public IReadOnlyList<ShellItem> Items { get; internal set; }

        public CMIC_MASK Mask { get; internal set; }

        public String Title { get; internal set; }

        public String Verb { get; internal set; }

        public String Parameters { get; internal set; }

        public String Directory { get; internal set; }

        public Point InvokeLocation { get; internal set; }

        public IntPtr IconHandle { get; internal set; }

        public Int32 HResult { get; set; }
    }
}
