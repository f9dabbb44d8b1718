// Stands in for Explorer: connects to the proxy stand-in of a running folder server (127.0.0.1, port
// $VALVIVAN_PROXY_PORT, else 48621, or --port N) and takes typed commands the way a person browses. Each
// command sends what Explorer would send (ExplorerClient.cs) and prints what came back.
//   mono Explorer.exe [--port N]       then: help
// Adding a command: a method void Name(string argument) below, and a line in _commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using StandIns;

namespace Explorer
{
    public static class Program
    {
        private static readonly Dictionary<string, (Action<ExplorerClient, string> Run, string Help)> _commands = new Dictionary<string, (Action<ExplorerClient, string>, string)>
        {
            ["ls"] = (Ls, "ls [PATH]      list a folder: each child's name and attributes"),
            ["name"] = (Name, "name PATH      the item's name in each SHGDN form"),
            ["attrs"] = (Attrs, "attrs PATH     the item's attributes (SFGAO)"),
            ["cat"] = (Cat, "cat PATH       the item's content"),
            ["props"] = (Props, "props PATH     the item's properties and their values"),
            ["help"] = ((c, a) => Help(), "help           this list"),
            ["quit"] = ((c, a) => { }, "quit           leave"),
        };

        public static int Main(string[] args)
        {
            var port = int.TryParse(Environment.GetEnvironmentVariable("VALVIVAN_PROXY_PORT"), out var p) ? p : 48621;
            if (args.Length == 2 && args[0] == "--port")
            {
                port = int.Parse(args[1]);
            }

            ExplorerClient client;
            try
            {
                client = new ExplorerClient(port);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot reach a folder server on 127.0.0.1:" + port + ": " + ex.Message);
                return 1;
            }

            using (client)
            {
                Console.WriteLine("Connected to '" + client.Info["DisplayName"] + "' " + client.Info["FolderId"] + ". Type help.");
                while (true)
                {
                    Console.Write("> ");
                    var line = Console.ReadLine();
                    if (line == null)
                        return 0;

                    line = line.Trim();
                    var space = line.IndexOf(' ');
                    var name = space < 0 ? line : line.Substring(0, space);
                    var argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                    if (name.Length == 0)
                        continue;

                    if (name == "quit")
                        return 0;

                    if (!_commands.TryGetValue(name, out var command))
                    {
                        Console.WriteLine("Unknown command '" + name + "'. Type help.");
                        continue;
                    }

                    try
                    {
                        command.Run(client, argument);
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    foreach (var notification in client.Notifications)
                    {
                        Console.WriteLine("(proxy: " + notification + ")");
                    }
                    client.Notifications.Clear();
                }
            }
        }

        private static void Help()
        {
            foreach (var command in _commands.Values)
            {
                Console.WriteLine("  " + command.Help);
            }
        }

        private static void Ls(ExplorerClient client, string path)
        {
            foreach (var child in client.List(client.Parse(path)))
            {
                var attributes = client.Attributes(child);
                Console.WriteLine((((attributes & SFGAO_FOLDER) != 0) ? "[dir] " : "      ") + client.DisplayName(child) + "  (" + Attributes(attributes) + ")");
            }
        }

        private static readonly (int Flags, string Name)[] _names =
        {
            (0x0000, "SHGDN_NORMAL"), (0x0001, "SHGDN_INFOLDER"), (0x1000, "SHGDN_FOREDITING"), (0x4000, "SHGDN_FORADDRESSBAR"),
            (0x8000, "SHGDN_FORPARSING"), (0x8001, "SHGDN_INFOLDER|SHGDN_FORPARSING"), (0xC000, "SHGDN_FORPARSING|SHGDN_FORADDRESSBAR"),
            (0x1001, "SHGDN_INFOLDER|SHGDN_FOREDITING"),
        };

        private static void Name(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            foreach (var (flags, name) in _names)
            {
                Console.WriteLine(name.PadRight(38) + (client.DisplayName(pidl, flags) ?? "(failed)"));
            }
        }

        private const int SFGAO_FOLDER = 0x20000000;

        private static readonly (int Flag, string Name)[] _attributes =
        {
            (0x1, "CANCOPY"), (0x2, "CANMOVE"), (0x4, "CANLINK"), (0x8, "STORAGE"), (0x10, "CANRENAME"), (0x20, "CANDELETE"),
            (0x40, "HASPROPSHEET"), (0x100, "DROPTARGET"), (0x1000, "SYSTEM"), (0x2000, "ENCRYPTED"), (0x4000, "ISSLOW"),
            (0x8000, "GHOSTED"), (0x10000, "LINK"), (0x20000, "SHARE"), (0x40000, "READONLY"), (0x80000, "HIDDEN"),
            (0x100000, "NONENUMERATED"), (0x200000, "NEWCONTENT"), (0x400000, "STREAM"), (0x800000, "STORAGEANCESTOR"),
            (0x1000000, "VALIDATE"), (0x2000000, "REMOVABLE"), (0x4000000, "COMPRESSED"), (0x8000000, "BROWSABLE"),
            (0x10000000, "FILESYSANCESTOR"), (0x20000000, "FOLDER"), (0x40000000, "FILESYSTEM"), (unchecked((int)0x80000000), "HASSUBFOLDER"),
        };

        private static string Attributes(int attributes) => "0x" + attributes.ToString("X8") + " " + string.Join("|", _attributes.Where(a => (attributes & a.Flag) != 0).Select(a => a.Name));

        private static void Attrs(ExplorerClient client, string path) => Console.WriteLine(Attributes(client.Attributes(client.Parse(path))));

        private static void Cat(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            var content = client.Read(pidl);
            Console.WriteLine("(" + content.Length + " bytes)");
            Console.WriteLine(Encoding.UTF8.GetString(content));
        }

        // Explorer's property store of an item: a store frozen for a cookie, its keys by index, their values
        private static void Props(ExplorerClient client, string path)
        {
            var pidl = client.Parse(path);
            var cookie = client.NewCookie();
            client.Request("Command", cookie, ExplorerClient.CommandPropertyStoreInit, pidl, 0);
            try
            {
                for (var index = 0; ; index++)
                {
                    var key = client.Request("ItemGetProperty", cookie, pidl, index);
                    if (ExplorerClient.HResult(key) != ExplorerClient.S_OK)
                        break;

                    var value = client.Request("ItemGetPropertyValue", cookie, pidl, key[1], key[2]);
                    Console.WriteLine(key[1] + " " + key[2].PadRight(4) + " " + (ExplorerClient.HResult(value) < 0 ? value[0] : Codec.Unstr(value[1])));
                }
            }
            finally
            {
                client.Request("Command", cookie, ExplorerClient.CommandDispose, Codec.Null, 0);
            }
        }
    }
}
