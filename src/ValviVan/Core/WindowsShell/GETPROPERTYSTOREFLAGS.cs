using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum GETPROPERTYSTOREFLAGS
    {
        GPS_DEFAULT = 0x00000000,
        GPS_READWRITE = 0x00000002,
        GPS_VOLATILEPROPERTIESONLY = 0x00001000,
    }
}
