using System;
using System.Runtime.InteropServices;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The on-demand (placeholder) local file system over the Windows cloud files filter.
    /// </summary>
    public static class OnDemandLocalFileSystem
    {
        /// <summary>
        /// Gets the version of the Windows cloud files filter driver (build, revision, integration
        /// numbers), or null when the cloud files API is not present (before Windows 10 1709).
        /// </summary>
        public static Version FilterDriverVersion
        {
            get
            {
                try
                {
                    if (CfGetPlatformInfo(out CF_PLATFORM_INFO info) < 0)
                        return null;
                    return new Version((int)info.BuildNumber, (int)info.RevisionNumber, (int)info.IntegrationNumber);
                }
                catch (DllNotFoundException)
                {
                    return null;
                }
                catch (EntryPointNotFoundException)
                {
                    return null;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CF_PLATFORM_INFO
        {
            public uint BuildNumber;
            public uint RevisionNumber;
            public uint IntegrationNumber;
        }

        [DllImport("cldapi")]
        private static extern int CfGetPlatformInfo(out CF_PLATFORM_INFO platformVersion);
    }
}
