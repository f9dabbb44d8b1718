// Stands in for the RPC transport of the product's native proxy: IpcStartServer makes the proxy stand-in
// listen on the loopback address and carry each request of a client (the Explorer stand-in,
// stubs/Explorer) to the callback table IpcServer registered, building the native arguments
// (IPC_CALL_INFO, pidl buffers, PROPVARIANTs, stores) and calling the callback through its function
// pointer, as the real proxy does when Explorer calls it.
//
// End point: the IPC format "ncacn_ip_tcp:127.0.0.1[PORT]" (IPCID_IpcFormat; a null format given to
// IpcStartServer means the configured one, by default port $VALVIVAN_PROXY_PORT, else 48621; port 0 takes
// a free port, which IPCID_IpcStringBinding then tells). Loopback only. A port in use fails with
// HRESULT_FROM_WIN32(RPC_S_DUPLICATE_ENDPOINT).
//
// Protocol: UTF-8 text, one request per line, tokens separated by one space; one reply line per request:
// the HRESULT as 0xXXXXXXXX, then the out values (only when the HRESULT is not a failure). Lines starting
// with "!" are notifications the proxy sends unasked (IpcRefreshShellViews: "! refresh PIDL OPTIONS",
// IpcResetShellThumbnail: "! thumbnail PIDL"). Token forms (Codec.cs): integers decimal or 0x hex; null is
// "-"; strings percent-encoded (UTF-8; space % , = " and non-printables as %XX; "" is the empty string);
// pidls as the hex of the absolute ITEMIDLIST with its terminator; PROPERTYKEY as "{fmtid} pid";
// PROPVARIANT as type:value (empty null i1 ui1 i2 ui2 i4 ui4 i8 ui8 r4 r8 bool str bstr date clsid blob
// strs); stores as key=type:value lists, comma-separated (values also dict: and arr:).
//
// Requests of the proxy itself:
//   hello PID [CONTEXT]            the client's process id and shell context cookie, for IPC_CALL_INFO
//                                   -> HR SERVERPID
//                                   then the proxy checks its licence for the client: no licence data is
//                                   ever valid, so it calls Licensing(FALSE, {LicenseDataIsValid=false,
//                                   ClientProcessId=PID}) and, unless a handler cancelled (S_FALSE), tells
//                                   the client: "! licensing LicenseDataIsValid=bool:0"
//   info                            the proxy's runtime values -> HR STORE
//   view PIDL                       Explorer shows the folder: the proxy's view of it for this client, published
//                                   in the running object table (Proxy.View.cs; the client's previous one revoked) -> HR
//   selection                       the items selected in that view -> HR PIDL...
// Requests of the callback table (IpcServer.cs), with their reply values (Licensing is the proxy's own: a
// client's is refused with E_ACCESSDENIED):
//   Licensing HASEXPIRED STORE                               -> HR
//   Command COOKIE COMMAND PIDL VALUE                        -> HR VALUE
//   DictionaryCommand COMMAND PIDL STORE                     -> HR STORE
//   FolderEnumInit COOKIE PIDL HWND SHCONTF                  -> HR
//   FolderEnumNext COOKIE COUNT                              -> HR FETCHED CHILDID...   (each child id a one-id pidl)
//   FolderGetColumn PIDL COLUMN                              -> HR {FMTID} PID
//   FolderGetDefaultColumnState PIDL COLUMN                  -> HR SHCOLSTATE
//   FolderGetPaneState PIDL {PANE}                           -> HR EXPLORERPANESTATE
//   FolderParseDisplayName PIDL HWND NAME SFGAOMASK          -> HR EATEN RELATIVEPIDL SFGAO
//   ItemGetDisplayName PIDL SHGDNF                           -> HR NAME
//   ItemGetAttributes PIDL SFGAOMASK                         -> HR SFGAO
//   ItemGetProperty COOKIE PIDL INDEX                        -> HR {FMTID} PID
//   ItemGetPropertyValue COOKIE PIDL {FMTID} PID             -> HR PROPVARIANT
//   ItemSetPropertyValue COOKIE PIDL {FMTID} PID PROPVARIANT -> HR
//   ItemIsPropertyWritable COOKIE PIDL {FMTID} PID           -> HR 0|1
//   ItemCompare PIDL1 PIDL2 SHCIDS                           -> HR
//   ItemStreamInit COOKIE PIDL                               -> HR
//   ItemStreamStat COOKIE                                    -> HR NAME SIZE MTIME CTIME ATIME GRFMODE TYPE
//   ItemStreamRead COOKIE COUNT                              -> HR READ HEXBYTES
//   ItemStreamSeek COOKIE OFFSET ORIGIN                      -> HR POSITION
//   IconGetLocation PIDL GILIN                               -> HR PATH INDEX GILOUT
//   ImageGetLocation PIDL WIDTH HEIGHT DEPTH IEIFLAG         -> HR IEIFLAG PATH PRIORITY
// A malformed request gets E_INVALIDARG and a percent-encoded message.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StandIns
{
    internal static class ProxyTransport
    {
        public const int DefaultPort = 48621;
        private const int RPC_E_DUPLICATE_ENDPOINT = unchecked((int)0x800706CC);
        private const int RPC_E_PROTSEQ_NOT_SUPPORTED = unchecked((int)0x800706A7);
        private const int RPC_E_INVALID_NET_ADDR = unchecked((int)0x800706AB);
        private const int RPC_E_ALREADY_LISTENING = unchecked((int)0x800706B1);
        private const int RPC_E_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);

        private static readonly object _lock = new object();
        private static readonly List<Connection> _connections = new List<Connection>();
        private static TcpListener _listener;
        private static IntPtr[] _callbacks;
        private static Proxy.State _proxy; // the settings of the proxy file that started listening
        private static int _callsInProgress;
        private static long _calls;
        private static int _nextBinding = 1;
        [ThreadStatic] private static Connection _current;

        public static string DefaultFormat => "ncacn_ip_tcp:127.0.0.1[" + (Environment.GetEnvironmentVariable("VALVIVAN_PROXY_PORT") ?? DefaultPort.ToString()) + "]";
        public static string StringBinding { get; private set; }
        public static bool IsListening { get { lock (_lock) { return _listener != null; } } }
        public static int ConnectionCount { get { lock (_lock) { return _connections.Count; } } }
        public static long CallCount => Interlocked.Read(ref _calls);

        /// <summary>Whether <paramref name="binding"/> is the binding handle of a connected client, or zero on a call's thread.</summary>
        public static bool IsBinding(IntPtr binding)
        {
            if (binding == IntPtr.Zero)
                return _current != null;

            lock (_lock)
            {
                return _connections.Any(c => c.Binding == binding);
            }
        }

        public static int Start(string format, IntPtr callbacks, int count)
        {
            if (callbacks == IntPtr.Zero || count <= 0)
                return Proxy.E_INVALIDARG;

            format = format ?? DefaultFormat;
            var open = format.IndexOf('[');
            var close = format.IndexOf(']');
            var colon = format.IndexOf(':');
            if (colon < 0 || open < colon || close < open)
                return Proxy.E_INVALIDARG;

            if (!format.Substring(0, colon).Equals("ncacn_ip_tcp", StringComparison.OrdinalIgnoreCase))
                return RPC_E_PROTSEQ_NOT_SUPPORTED;

            var host = format.Substring(colon + 1, open - colon - 1);
            if (host.Length > 0 && host != "127.0.0.1" && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                return RPC_E_INVALID_NET_ADDR; // loopback only

            if (!int.TryParse(format.Substring(open + 1, close - open - 1), out var port) || port < 0 || port > 65535)
                return Proxy.E_INVALIDARG;

            lock (_lock)
            {
                if (_listener != null)
                    return RPC_E_ALREADY_LISTENING;

                var table = new IntPtr[count];
                Marshal.Copy(callbacks, table, 0, count);
                var listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    return RPC_E_DUPLICATE_ENDPOINT;
                }

                _listener = listener;
                _callbacks = table;
                _proxy = Proxy.Current;
                StringBinding = "ncacn_ip_tcp:127.0.0.1[" + ((IPEndPoint)listener.LocalEndpoint).Port + "]";
                new Thread(() => Accept(listener)) { IsBackground = true, Name = "proxy stand-in listener" }.Start();
                return Proxy.S_OK;
            }
        }

        // SERVER_STOP_FLAGS: 1 waits for the calls in progress, 2 keeps listening, 4 only stops listening;
        // otherwise listening stops, clients are disconnected and the callbacks are dropped.
        public static int Stop(int flags, int timeout)
        {
            if ((flags & 1) != 0)
            {
                var watch = Stopwatch.StartNew();
                while (Volatile.Read(ref _callsInProgress) > (_current != null ? 1 : 0) && watch.ElapsedMilliseconds < timeout)
                {
                    Thread.Sleep(10);
                }
            }

            if ((flags & 2) != 0)
                return Proxy.S_OK;

            Connection[] connections;
            lock (_lock)
            {
                _listener?.Stop();
                _listener = null;
                StringBinding = null;
                if ((flags & 4) != 0)
                    return Proxy.S_OK;

                _callbacks = null;
                connections = _connections.ToArray();
                _connections.Clear();
            }

            foreach (var connection in connections)
            {
                connection.Close();
            }
            return Proxy.S_OK;
        }

        public static void Notify(string line)
        {
            Connection[] connections;
            lock (_lock)
            {
                connections = _connections.ToArray();
            }

            foreach (var connection in connections)
            {
                connection.Send("! " + line);
            }
        }

        private static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                var connection = new Connection(client);
                lock (_lock)
                {
                    connection.Binding = new IntPtr(0x1000 + _nextBinding++);
                    _connections.Add(connection);
                }
                new Thread(connection.Run) { IsBackground = true, Name = "proxy stand-in client" }.Start();
            }
        }

        private sealed class Connection
        {
            private readonly TcpClient _client;
            private readonly StreamWriter _writer;
            public IntPtr Binding;
            public int ProcessId;
            public long ContextCookie;
            public ProxyView View;

            public Connection(TcpClient client)
            {
                _client = client;
                _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            }

            public void Send(string line)
            {
                lock (_writer)
                {
                    try
                    {
                        _writer.WriteLine(line);
                    }
                    catch (Exception)
                    {
                        // the client went away
                    }
                }
            }

            public void Close() => _client.Close();

            public void Run()
            {
                _current = this;
                Proxy.Current = _proxy;
                try
                {
                    var reader = new StreamReader(_client.GetStream(), new UTF8Encoding(false));
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0)
                            continue;

                        Send(Handle(line.Split(' ')));
                    }
                }
                catch (IOException)
                {
                    // disconnected
                }
                catch (ObjectDisposedException)
                {
                    // disconnected
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("proxy stand-in: " + ex);
                }
                finally
                {
                    lock (_lock)
                    {
                        _connections.Remove(this);
                    }
                    View?.Dispose();
                    _client.Close();
                }
            }

            private string Handle(string[] request)
            {
                try
                {
                    switch (request[0])
                    {
                        case "hello":
                            ProcessId = (int)Codec.Int(request[1]);
                            ContextCookie = request.Length > 2 ? Codec.Int(request[2]) : 0;
                            return Codec.Hr(Proxy.S_OK) + " " + Process.GetCurrentProcess().Id + CheckLicence();

                        case "info":
                            return Codec.Hr(Proxy.S_OK) + " " + Codec.Dictionary(Proxy.All());

                        case "view": // on the library's threads, the view's calls carry this client's call info
                            View?.Dispose();
                            View = new ProxyView(request[1], "ValviVan:" + Proxy.Folder.ToString("B") + ":" + ProcessId + ":" + ContextCookie, r =>
                            {
                                var proxy = Proxy.Current;
                                Proxy.Current = _proxy;
                                try
                                {
                                    return Call(r);
                                }
                                finally
                                {
                                    Proxy.Current = proxy;
                                }
                            });
                            return Codec.Hr(Proxy.S_OK);

                        case "selection":
                            return View == null ? Codec.Hr(Proxy.E_FAIL) : string.Join(" ", new[] { Codec.Hr(Proxy.S_OK) }.Concat(View.Selection));

                        case "Licensing": // licence data comes from the proxy alone (CheckLicence)
                            return Codec.Hr(Proxy.E_ACCESSDENIED);
                    }

                    return Call(request);
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException || ex is ArgumentException)
                {
                    return Codec.Hr(Proxy.E_INVALIDARG) + " " + Codec.Str("malformed request: " + ex.Message);
                }
            }

            // the licence data is never valid: the server's Licensing handlers hear of it, then the client
            private string CheckLicence()
            {
                var data = new Dictionary<string, object> { ["LicenseDataIsValid"] = false, ["ClientProcessId"] = ProcessId };
                var reply = Call(new[] { "Licensing", "0", Codec.Dictionary(data) });
                return reply == Codec.Hr(Proxy.S_OK) ? "\n! licensing LicenseDataIsValid=bool:0" : string.Empty;
            }

            private string Call(string[] request)
            {
                var index = Array.IndexOf(Callbacks.Names, request[0]);
                if (index < 0)
                    return Codec.Hr(Proxy.E_INVALIDARG) + " " + Codec.Str("unknown request " + request[0]);

                IntPtr callback;
                lock (_lock)
                {
                    if (_callbacks == null || index >= _callbacks.Length)
                        return Codec.Hr(RPC_E_SERVER_UNAVAILABLE);

                    callback = _callbacks[index];
                    Interlocked.Increment(ref _callsInProgress);
                }

                Interlocked.Increment(ref _calls);
                var call = CallInfo();
                try
                {
                    return Callbacks.Invoke(index, callback, call, request);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(call, Marshal.OffsetOf<IPC_CALL_INFO>(nameof(IPC_CALL_INFO.ClientPrincipalName)).ToInt32()));
                    Marshal.FreeHGlobal(call);
                    Interlocked.Decrement(ref _callsInProgress);
                }
            }

            private IntPtr CallInfo()
            {
                var info = new IPC_CALL_INFO
                {
                    ContextCookie = ContextCookie,
                    Handle = Binding,
                    InterfaceId = Proxy.Interface,
                    ObjectId = Proxy.Folder,
                    ClientProcessId = ProcessId,
                    ClientPrincipalName = Marshal.StringToCoTaskMemUni(Environment.UserDomainName + "\\" + Environment.UserName),
                };
                var call = Marshal.AllocHGlobal(Marshal.SizeOf<IPC_CALL_INFO>());
                Marshal.StructureToPtr(info, call, false);
                return call;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct IPC_CALL_INFO
        {
            public long ContextCookie;
            public IntPtr Handle;
            public Guid InterfaceId;
            public Guid ObjectId;
            public int ClientProcessId;
            public IntPtr ClientPrincipalName;
        }
    }
}
