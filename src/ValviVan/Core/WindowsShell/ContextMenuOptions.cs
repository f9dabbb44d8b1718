/*
 * Carries the settings for querying, showing and invoking a shell context menu, with defaults for
 * a normal query and a normally shown command.
 */
using ShellN;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValviVan.Core.WindowsShell
{
    public class ContextMenuOptions
    {
        public ContextMenuOptions()
        {
            InvokeCommandShow = SW.SW_SHOWNORMAL;
            // The popup position is the cursor's screen position captured once at construction,
            // not when the menu is shown.
            Point point = Control.MousePosition;
            TrackPopupMenuX = point.X;
            TrackPopupMenuY = point.Y;
            QueryContextMenuFlags = CMF.CMF_NORMAL;
        }

        public virtual CMF QueryContextMenuFlags { get; set; }
        public virtual Object Site { get; set; }
        public virtual IntPtr Hwnd { get; set; }
        public virtual TPM TrackPopupMenuFlags { get; set; }
        public virtual Int32 TrackPopupMenuX { get; set; }
        public virtual Int32 TrackPopupMenuY { get; set; }
        public virtual CMIC_MASK InvokeCommandFlags { get; set; }
        public virtual POINT? InvokeCommandPoint { get; set; }
        public virtual SW InvokeCommandShow { get; set; }
        public virtual Boolean ExtractMenu { get; set; }
    }
}
