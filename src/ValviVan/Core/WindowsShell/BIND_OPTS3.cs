/*
 * Has the same fields in the same order as BIND_OPTS2, followed by a pointer-sized hwnd. Its
 * leading part therefore lines up with BIND_OPTS2.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    public struct BIND_OPTS3
    {
        public int cbStruct;
        public BIND_FLAGS grfFlags;
        public STGM grfMode;
        public int dwTickCountDeadline;
        public SLR dwTrackFlags;
        public CLSCTX dwClassContext;
        public int locale;
        public nint pServerInfo;
        public nint hwnd;
    }
}
