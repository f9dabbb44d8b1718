/*
 * Plain struct with default sequential layout, so field order fixes its memory layout. pServerInfo
 * is pointer-sized through nint.
 */
namespace ValviVan.Core.WindowsShell
{
    public struct BIND_OPTS2
    {
        public int cbStruct;
        public BIND_FLAGS grfFlags;
        public STGM grfMode;
        public int dwTickCountDeadline;
        public SLR dwTrackFlags;
        public CLSCTX dwClassContext;
        public int locale;
        public nint pServerInfo;
    }
}
