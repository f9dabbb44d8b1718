/*
 * Client enumerations for commands, native proxy architectures and proxy option flags. Rex and Lox
 * reuse the values of RestartExplorer and Locks.
 */
using System;

namespace ValviVan.Core.Client
{
    public enum CommandType
    {
        Unknown = 0,
        RestartExplorer = 1,
        Rex = 1,
        TestTrace = 2,
        Locks = 3,
        Lox = 3,
        ResetShellThumbnails = 4,
        DiagIcons = 5,
    }

    public enum NativeProxyArchitecture
    {
        Invalid = 0,
        x86 = 1,
        x64 = 2,
        arm64 = 3,
    }

    [Flags]
    public enum ProxyOptions
    {
        None = 0,
        EnableRootContextMenu = 1,
    }
}
