using System;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Flags of FILE_STORAGE_INFO (STORAGE_INFO_FLAGS_*).
    /// </summary>
    [Flags]
    public enum FileSystemStorageInfoFlags : uint
    {
        None = 0x0,
        AlignedDevice = 0x1,
        PartitionAlignedOnDevice = 0x2,
    }
}
