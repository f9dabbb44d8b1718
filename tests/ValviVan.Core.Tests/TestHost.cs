using System.IO;
using Explorer;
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

        /// <summary>Starts a folder server for the user, its proxy listening on a free loopback port.</summary>
        public static void StartOnLoopback(ShellFolderServer server) =>
            server.Start(new ShellFolderConfiguration { IpcFormat = "ncacn_ip_tcp:127.0.0.1[0]", NativeDllRegistration = RegistrationMode.User });

        /// <summary>Connects the Explorer stand-in to a started server's proxy.</summary>
        public static ExplorerClient Connect(ShellFolderServer server)
        {
            var binding = server.NativeProxy.IpcStringBinding;
            return new ExplorerClient(int.Parse(binding.Substring(binding.IndexOf('[') + 1).TrimEnd(']')));
        }
    }
}
