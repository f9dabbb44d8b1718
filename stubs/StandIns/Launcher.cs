// The launcher: runs a program on Linux/Mono with the stand-ins of the Windows DLL exports installed,
// in the same process: mono StandIns.exe Program.exe [args...] (LD_LIBRARY_PATH names the dir of the lib<dll>.so files).
using System;
using System.IO;
using System.Linq;
using ValviVan.Core.Client;

namespace StandIns
{
    public static class Launcher
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono StandIns.exe Program.exe [args...]");
                return 2;
            }

            StandIn.InstallAll();
            // the proxy stand-in's file (stubs/Proxy) is built beside this launcher, as the product's
            // proxy DLL is installed beside a server's program
            NativeProxy.DllSearchDirectoryPath = Path.GetDirectoryName(typeof(Launcher).Assembly.Location);
            return AppDomain.CurrentDomain.ExecuteAssembly(args[0], args.Skip(1).ToArray());
        }
    }
}
