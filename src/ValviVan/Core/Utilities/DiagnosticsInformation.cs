/*
 * Reports diagnostic facts through the Windows API and the registry: whether UAC is on, whether
 * the Windows Search service runs, and the current token's elevation type. The two queries of
 * optional state return null when a handle or value can't be obtained, while the elevation query
 * throws a Win32Exception on failure. Each native handle opened is closed in a finally block,
 * innermost first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Facts about the machine and the process, for diagnostics.
    /// </summary>
    public static class DiagnosticsInformation
    {
        /// <summary>
        /// TOKEN_ELEVATION_TYPE: how the process token is elevated.
        /// </summary>
        public enum TokenElevationType
        {
            TokenElevationTypeDefault = 1,
            TokenElevationTypeFull = 2,
            TokenElevationTypeLimited = 3,
        }

        private const int TOKEN_QUERY = 0x0008;
        private const int TokenElevationTypeClass = 18;
        private const int SC_MANAGER_CONNECT = 0x0001;
        private const int SERVICE_QUERY_STATUS = 0x0004;
        private const int SERVICE_RUNNING = 4;

        /// <summary>
        /// Sequential layout with seven int fields lets the marshaller fill the struct in the order
        /// QueryServiceStatus writes it; reordering the fields would misread dwCurrentState.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public int dwServiceType;
            public int dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        /// <summary>
        /// SetLastError makes the native error code available to Marshal.GetLastWin32Error after a
        /// failed call, which GetTokenElevationType relies on.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr TokenHandle, int TokenInformationClass, out TokenElevationType TokenInformation, int TokenInformationLength, out int ReturnLength);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr hService, out SERVICE_STATUS lpServiceStatus);

        [DllImport("advapi32")]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Whether User Account Control is on (the EnableLUA policy); null if it can't be read.
        /// </summary>
        public static bool? IsUACEnabled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", false))
            {
                var value = key?.GetValue("EnableLUA");
                // A REG_DWORD comes back as int: 0 gives false, any other number true; a missing
                // key, a missing value or another value type gives null.
                return value is int i ? i != 0 : (bool?)null;
            }
        }

        /// <summary>
        /// Whether the Windows Search service (WSearch) is running; null if it can't be queried.
        /// </summary>
        public static bool? IsWindowsSearchServiceRunning()
        {
            // Only the connect right is requested, enough to open one service; failure yields null
            // instead of an exception.
            var manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero)
                return null;

            try
            {
                var service = OpenService(manager, "WSearch", SERVICE_QUERY_STATUS);
                if (service == IntPtr.Zero)
                    return null;

                try
                {
                    // If the query fails the answer is null; otherwise only state 4 counts, so any
                    // other service state reads as false.
                    return QueryServiceStatus(service, out var status) ? status.dwCurrentState == SERVICE_RUNNING : (bool?)null;
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(manager);
            }
        }

        /// <summary>
        /// The elevation type of the current process token.
        /// </summary>
        public static TokenElevationType GetTokenElevationType()
        {
            // Unlike the nullable queries, failures here throw a Win32Exception carrying the
            // native error code.
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_QUERY, out var token))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                // The output length is sizeof(int) because the enum's underlying type is int; the
                // returned length is discarded.
                if (!GetTokenInformation(token, TokenElevationTypeClass, out var type, sizeof(int), out _))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                return type;
            }
            finally
            {
                // A token is a kernel handle, so it is released with CloseHandle rather than
                // CloseServiceHandle.
                CloseHandle(token);
            }
        }
    }
}
