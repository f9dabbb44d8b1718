/*
 * Option bits for a file enumeration. Each named member after None is one distinct bit, so callers
 * combine them with bitwise OR.
 */
using System;

namespace ValviVan.Core.Utilities
{
    [Flags]
    public enum Win32FindDataEnumerateOptions
    {
        None = 0,
        Recursive = 1 << 0,
        DepthFirst = 1 << 1,
        DontOverwriteIfExists = 1 << 2,
        DontOverwriteIfIdentical = 1 << 3,
        DontOverwriteIfNewer = 1 << 4,
    }
}
