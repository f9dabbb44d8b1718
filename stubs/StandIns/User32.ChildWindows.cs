// Stands in for user32's SetParent over Mono's WinForms windows (an HWND here is a WinForms handle):
// what a handler's window needs to sit in its host's window, as a preview handler's does in
// Explorer's preview pane. A window parented to the desktop (or to 0) is a top-level window.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace StandIns
{
    [StandInFor("user32")]
    internal static class User32ChildWindows
    {
        private const int ERROR_INVALID_WINDOW_HANDLE = 1400;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr SetParentFn(IntPtr handle, IntPtr parentHandle);

        private static readonly SetParentFn SetParent = (handle, parentHandle) =>
        {
            var window = Control.FromHandle(handle);
            var parent = parentHandle == IntPtr.Zero || parentHandle == User32Windows.Desktop ? null : Control.FromHandle(parentHandle);
            if (window == null || parentHandle != IntPtr.Zero && parent == null && parentHandle != User32Windows.Desktop)
            {
                StandIn.SetLastError(ERROR_INVALID_WINDOW_HANDLE);
                return IntPtr.Zero;
            }

            var previous = window.Parent?.Handle ?? User32Windows.Desktop;
            if (window is Form form)
            {
                form.TopLevel = parent == null;
            }
            window.Parent = parent;
            return previous;
        };
    }
}
