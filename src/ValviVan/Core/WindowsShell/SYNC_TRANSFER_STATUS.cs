/*
 * A flags enum with no named members, so any value needs a cast.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SYNC_TRANSFER_STATUS
    {
    }
}
