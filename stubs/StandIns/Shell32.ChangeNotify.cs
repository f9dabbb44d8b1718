// Stands in for the shell's change notifications (shell32 SHChangeNotify): the event reaches the Explorer
// windows that listen, here the Explorer stand-ins connected to this process's proxy stand-in, as the line
// "! changenotify SHCNE ITEM1 ITEM2" (ProxyTransport.cs): SHCNF_IDLIST items as pidls in hex, SHCNF_PATHW
// items as percent-encoded paths, "-" for none, other item types as their value in hex.
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("shell32")]
    internal static class Shell32ChangeNotify
    {
        private const int SHCNF_TYPE = 0xFF, SHCNF_IDLIST = 0x0, SHCNF_PATHW = 0x5;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void SHChangeNotifyFn(int eventId, int flags, IntPtr item1, IntPtr item2);

        private static readonly SHChangeNotifyFn SHChangeNotify = (eventId, flags, item1, item2) =>
            ProxyTransport.Notify("changenotify " + Codec.Hr(eventId) + " " + Item(flags, item1) + " " + Item(flags, item2));

        private static string Item(int flags, IntPtr item)
        {
            if (item == IntPtr.Zero)
                return Codec.Null;

            switch (flags & SHCNF_TYPE)
            {
                case SHCNF_IDLIST: return Codec.Pidl(item);
                case SHCNF_PATHW: return Codec.Str(Marshal.PtrToStringUni(item));
                default: return "0x" + item.ToInt64().ToString("X");
            }
        }
    }
}
