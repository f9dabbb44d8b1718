using StandIns;

namespace ValviVan.Core.Tests
{
    /// <summary>Installs the stand-ins of the Windows DLL exports once per test run.</summary>
    public static class TestHost
    {
        static TestHost()
        {
            StandIn.InstallAll();
        }

        public static void Ensure()
        {
        }
    }
}
