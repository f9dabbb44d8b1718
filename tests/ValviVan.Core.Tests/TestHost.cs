using System.IO;
using StandIns;

namespace ValviVan.Core.Tests
{
    /// <summary>Installs the stand-ins of the Windows DLL exports once per test run.</summary>
    public static class TestHost
    {
        static TestHost()
        {
            StandIn.InstallAll();

            // known folders (Send To, Templates...) of a profile of the test run's own
            KnownFolders.ProfileRoot = Path.Combine(Path.GetTempPath(), "vvprofile-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        public static void Ensure()
        {
        }
    }
}
