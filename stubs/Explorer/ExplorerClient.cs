// Stands in for Explorer's side of the product's native proxy: a connection to the proxy stand-in of a
// running folder server (ProxyTransport.cs documents the protocol) and what Explorer sends it as a person
// browses: the folder's root pidl, parsing a path into a pidl, enumerating a folder in batches, names,
// attributes, content, properties.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using StandIns;

namespace Explorer
{
    public sealed partial class ExplorerClient : IDisposable
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        // SHCONTF_FOLDERS | SHCONTF_NONFOLDERS | SHCONTF_INCLUDEHIDDEN
        public const int EnumerationFlags = 0x20 | 0x40 | 0x80;
        // IcpServerCommand
        public const int CommandDispose = 3, CommandFolderInit = 6, CommandPropertyStoreInit = 10;
        // IcpServerDictionaryCommand
        public const int GetInfoBar = 16, GetInfoBarMenu = 17, HandleInfoBarMenu = 18, FileDialogEvent = 20, GetFolderSettings = 21,
            GetUri = 25, GetFileDialogProperties = 32, Refresh = 34, QueryStatus = 39, Exec = 40;

        private readonly TcpClient _client;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private long _nextCookie = 1;

        public ExplorerClient(int port)
        {
            _client = new TcpClient("127.0.0.1", port);
            _reader = new StreamReader(_client.GetStream(), new UTF8Encoding(false));
            _writer = new StreamWriter(_client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            // the context cookie of the calls from this client's view: unique among the connected clients
            ContextCookie = ((System.Net.IPEndPoint)_client.Client.LocalEndPoint).Port;
            Request("hello", Process.GetCurrentProcess().Id, ContextCookie);
            var info = Codec.Undictionary(Request("info")[1]);
            Info = info.ToDictionary(kv => kv.Key, kv => kv.Value);
            var folderId = Guid.Parse((string)Info["FolderId"]);
            // the shell's id of a namespace extension under the desktop: a "regitem" holding its class id
            var root = new List<byte> { 20, 0, 0x1F, 0x50 };
            root.AddRange(folderId.ToByteArray());
            root.AddRange(new byte[] { 0, 0 });
            Root = Codec.Hex(root.ToArray());
            BatchSize = Info.TryGetValue("EnumerationBatchSize", out var size) ? (int)size : 64;
        }

        public long ContextCookie { get; }

        /// <summary>The proxy's runtime values ("info").</summary>
        public IReadOnlyDictionary<string, object> Info { get; }

        /// <summary>The absolute pidl of the folder's root, as hex.</summary>
        public string Root { get; }

        public int BatchSize { get; set; }

        /// <summary>What the proxy sent unasked (refresh, thumbnail), as received.</summary>
        public List<string> Notifications { get; } = new List<string>();

        public long NewCookie() => Interlocked.Increment(ref _nextCookie);

        /// <summary>Sends one request; returns the reply's tokens (the HRESULT first).</summary>
        public string[] Request(string name, params object[] args)
        {
            var line = string.Join(" ", new[] { name }.Concat(args.Select(a => Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture))));
            _writer.WriteLine(line);
            while (true)
            {
                var reply = _reader.ReadLine() ?? throw new IOException("The proxy closed the connection.");
                if (reply.StartsWith("!", StringComparison.Ordinal))
                {
                    Notifications.Add(reply.Substring(1).Trim());
                    continue;
                }
                return reply.Split(' ');
            }
        }

        public static int HResult(string[] reply) => (int)Codec.Int(reply[0]);

        /// <summary>A pidl's bytes, as Explorer puts id lists in a store.</summary>
        public static byte[] IdList(string pidl) => Codec.Unhex(pidl);

        /// <summary>Appends a relative pidl (hex with terminator) to an absolute one.</summary>
        public static string Combine(string parent, string relative) => parent.Substring(0, parent.Length - 4) + relative;

        /// <summary>The absolute pidl of a path under the root ("" or "/" is the root), parsed a name at a time.</summary>
        public string Parse(string path)
        {
            var pidl = Root;
            foreach (var name in (path ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var reply = Request("FolderParseDisplayName", pidl, 0, Codec.Str(name), 0);
                if (HResult(reply) < 0)
                    throw new FileNotFoundException("'" + name + "' not found: " + reply[0], path);

                pidl = Combine(pidl, reply[2]);
            }
            return pidl;
        }

        /// <summary>Initializes the folder view and enumerates the folder in batches: the children's absolute pidls.</summary>
        public List<string> List(string folder)
        {
            Request("Command", 0, CommandFolderInit, folder, 0);
            var cookie = NewCookie();
            var init = Request("FolderEnumInit", cookie, folder, 0, EnumerationFlags);
            if (HResult(init) != S_OK)
                throw new IOException("FolderEnumInit failed: " + init[0]);

            var children = new List<string>();
            try
            {
                while (true)
                {
                    var reply = Request("FolderEnumNext", cookie, BatchSize);
                    if (HResult(reply) < 0)
                        throw new IOException("FolderEnumNext failed: " + reply[0]);

                    children.AddRange(reply.Skip(2).Select(child => Combine(folder, child)));
                    if (HResult(reply) == S_FALSE)
                        return children;
                }
            }
            finally
            {
                Request("Command", cookie, CommandDispose, Codec.Null, 0);
            }
        }

        /// <summary>Sends a dictionary command for an item with its input store: the HRESULT, and the output store when it succeeded.</summary>
        public int DictionaryCommand(int command, string pidl, IEnumerable<KeyValuePair<string, object>> input, out Dictionary<string, object> output)
        {
            var reply = Request("DictionaryCommand", command, pidl ?? Codec.Null, Codec.Dictionary(input ?? new Dictionary<string, object>()));
            output = reply.Length > 1 ? Codec.Undictionary(reply[1])?.ToDictionary(kv => kv.Key, kv => kv.Value) : null;
            return HResult(reply);
        }

        public string DisplayName(string pidl, int shgdnf = 0)
        {
            var reply = Request("ItemGetDisplayName", pidl, shgdnf);
            return HResult(reply) < 0 ? null : Codec.Unstr(reply[1]);
        }

        public int Attributes(string pidl, int mask = -1)
        {
            var reply = Request("ItemGetAttributes", pidl, mask);
            if (HResult(reply) < 0)
                throw new IOException("ItemGetAttributes failed: " + reply[0]);

            return (int)Codec.Int(reply[1]);
        }

        /// <summary>The name and size IStream::Stat gave in the last Read.</summary>
        public (string Name, long Size) Stat { get; private set; }

        /// <summary>Reads an item's content as Explorer's stream does: init, stat, reads until none is left.</summary>
        public byte[] Read(string pidl, int chunk = 4096)
        {
            var cookie = NewCookie();
            var init = Request("ItemStreamInit", cookie, pidl);
            if (HResult(init) != S_OK)
                throw new IOException("ItemStreamInit failed: " + init[0]);

            try
            {
                var stat = Request("ItemStreamStat", cookie);
                if (HResult(stat) < 0)
                    throw new IOException("ItemStreamStat failed: " + stat[0]);

                Stat = (Codec.Unstr(stat[1]), Codec.Int(stat[2]));
                var content = new List<byte>();
                while (true)
                {
                    var reply = Request("ItemStreamRead", cookie, chunk);
                    if (HResult(reply) < 0)
                        throw new IOException("ItemStreamRead failed: " + reply[0]);

                    if (reply[1] == "0")
                        return content.ToArray();

                    content.AddRange(Codec.Unhex(reply[2]));
                }
            }
            finally
            {
                Request("Command", cookie, CommandDispose, Codec.Null, 0);
            }
        }

        public void Dispose() => _client.Close();
    }
}
