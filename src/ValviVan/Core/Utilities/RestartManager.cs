/*
 * Finds which processes hold a file open, through the Restart Manager. GetLockingProcesses starts
 * a session, registers the one file, asks RmGetList for the affected processes and maps their ids
 * to Process objects. The session is ended in a finally block once it has started. Errors go
 * through Fail, which either throws a Win32Exception or returns the list, which is still empty at
 * each point Fail is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Asks the Windows Restart Manager which processes hold files open.
    /// </summary>
    public class RestartManager
    {
        /// <summary>
        /// Matches the 32 characters of Guid.ToString("N"), the form of the session key used below.
        /// </summary>
        private const int CCH_RM_SESSION_KEY = 32;
        private const int CCH_RM_MAX_APP_NAME = 255;
        private const int CCH_RM_MAX_SVC_NAME = 63;
        /// <summary>
        /// RmGetList returns this when the array passed is too small; needed then holds the
        /// required count.
        /// </summary>
        private const int ERROR_MORE_DATA = 234;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            /// <summary>
            /// Each buffer holds the longest name plus one char for the terminating null, so the
            /// marshalled layout matches the native struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public int AppStatus;
            public int TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out int pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr")]
        private static extern int RmEndSession(int pSessionHandle);

        [DllImport("rstrtmgr", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(int pSessionHandle, int nFiles, string[] rgsFilenames, int nApplications, RM_UNIQUE_PROCESS[] rgApplications, int nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr")]
        private static extern int RmGetList(int dwSessionHandle, out int pnProcInfoNeeded, ref int pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, out int lpdwRebootReasons);

        /// <summary>
        /// The processes that hold the file open; processes that ended in the meantime are left out.
        /// </summary>
        public IReadOnlyList<Process> GetLockingProcesses(string filePath, bool throwOnError = true)
        {
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath));

            var list = new List<Process>();
            // Each call starts its own session under a fresh GUID key.
            int error = RmStartSession(out int session, 0, Guid.NewGuid().ToString("N"));
            if (error != 0)
                return Fail(error, throwOnError, list);

            try
            {
                error = RmRegisterResources(session, 1, new[] { filePath }, 0, null, 0, null);
                if (error != 0)
                    return Fail(error, throwOnError, list);

                // The first RmGetList call passes count 0 and a null array to learn the size
                // needed. On ERROR_MORE_DATA the array is resized and the call repeated, which
                // also covers processes added between calls. With no lockers the first call
                // succeeds and infos stays null.
                int count = 0;
                RM_PROCESS_INFO[] infos = null;
                do
                {
                    error = RmGetList(session, out int needed, ref count, infos, out _);
                    if (error == ERROR_MORE_DATA)
                    {
                        count = needed;
                        infos = new RM_PROCESS_INFO[needed];
                    }
                }
                while (error == ERROR_MORE_DATA);

                if (error != 0)
                    return Fail(error, throwOnError, list);

                // After a successful call, count holds how many entries were filled, for example 2
                // when a process left between sizing and filling an array of 3.
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        list.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
                    }
                    catch (ArgumentException)
                    {
                        // the process has ended
                    }
                }
                return list;
            }
            finally
            {
                // Runs on every return and exception after the session starts, the Fail paths
                // included.
                RmEndSession(session);
            }
        }

        private static IReadOnlyList<Process> Fail(int error, bool throwOnError, List<Process> list)
        {
            if (throwOnError)
                throw new Win32Exception(error);

            return list;
        }
    }
}
