// Stands in for advapi32's process token and service manager exports that the synchronization's
// diagnostics (DiagnosticsInformation, logged when a LocalFileSystem joins a synchronizer) call:
// the token's elevation type comes from the process's effective user (root is a full token), and
// the service manager opens but knows no service, there being no Windows services on Linux.
using System;
using System.Runtime.InteropServices;
using Mono.Unix.Native;

namespace StandIns
{
    [StandInFor("advapi32")]
    internal static class Advapi32Diagnostics
    {
        private const int ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private const int TokenElevationTypeClass = 18, TokenElevationTypeDefault = 1, TokenElevationTypeFull = 2;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool OpenProcessTokenFn(IntPtr process, int desiredAccess, out IntPtr token);
        private static readonly OpenProcessTokenFn OpenProcessToken = (IntPtr process, int desiredAccess, out IntPtr token) =>
        {
            token = Kernel32FileSystem.AddObject();
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool GetTokenInformationFn(IntPtr token, int informationClass, IntPtr information, int length, out int returnLength);
        private static readonly GetTokenInformationFn GetTokenInformation = (IntPtr token, int informationClass, IntPtr information, int length, out int returnLength) =>
        {
            returnLength = 4;
            // Only the TokenElevationType class is answered here; any other class fails with
            // ERROR_INVALID_PARAMETER, whereas Windows answers many information classes.
            if (informationClass != TokenElevationTypeClass)
            {
                StandIn.SetLastError(ERROR_INVALID_PARAMETER);
                return false;
            }
            if (length < 4)
            {
                StandIn.SetLastError(ERROR_INSUFFICIENT_BUFFER);
                return false;
            }
            Marshal.WriteInt32(information, Syscall.geteuid() == 0 ? TokenElevationTypeFull : TokenElevationTypeDefault);
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate IntPtr OpenSCManagerFn(string machineName, string databaseName, int desiredAccess);
        private static readonly OpenSCManagerFn OpenSCManager = (machineName, databaseName, desiredAccess) => Kernel32FileSystem.AddObject();

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate IntPtr OpenServiceFn(IntPtr manager, string serviceName, int desiredAccess);
        private static readonly OpenServiceFn OpenService = (manager, serviceName, desiredAccess) =>
        {
            StandIn.SetLastError(ERROR_SERVICE_DOES_NOT_EXIST);
            return IntPtr.Zero;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool CloseServiceHandleFn(IntPtr handle);
        private static readonly CloseServiceHandleFn CloseServiceHandle = handle => Kernel32FileSystem.CloseObject(handle);
    }
}
