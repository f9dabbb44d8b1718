using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// CLSCTX_ALL is INPROC_SERVER | INPROC_HANDLER | LOCAL_SERVER | REMOTE_SERVER.
    /// </summary>
    [Flags]
    public enum CLSCTX
    {
        CLSCTX_ALL = 0x00000017,
    }
}
