// Stands in for the user32 window exports that WindowsUtilities' window and dialog helpers call
// (styles, owners and parents, rectangles, monitors, positions, activation, thread windows), and for
// kernel32's GetCurrentThreadId. The windows are Mono's Windows Forms windows (on X11, under Xvfb
// here): a handle is a Control's Handle, found again with Control.FromHandle, and each export reads
// or changes that control (Bounds, Parent, Owner, Visible, WindowState...). Monitors are the
// Screen.AllScreens, the desktop window is the virtual screen. A thread id is the managed thread id
// of the thread that created the window (Mono gives no OS thread id of a Thread), which is also what
// GetCurrentThreadId returns; the process is this one. The keyboard focus is Mono's own (XplatUI's).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace StandIns
{
    [StandInFor("user32")]
    internal static class User32Windows
    {
        private const int ERROR_INVALID_WINDOW_HANDLE = 1400, ERROR_INVALID_INDEX = 1413, ERROR_INVALID_PARAMETER = 87, ERROR_NOT_SUPPORTED = 50;
        private const int GA_PARENT = 1, GA_ROOT = 2, GA_ROOTOWNER = 3;
        private const int GW_OWNER = 4;
        private const int GWL_STYLE = -16, GWLP_HWNDPARENT = -8;
        private const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_MINIMIZE = 0x20000000, WS_MAXIMIZE = 0x01000000, WS_DISABLED = 0x08000000;
        private const uint WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000, WS_SYSMENU = 0x00080000, WS_MINIMIZEBOX = 0x00020000, WS_MAXIMIZEBOX = 0x00010000;
        private const int SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40, SWP_HIDEWINDOW = 0x80;
        private const int MONITOR_DEFAULTTONULL = 0, MONITOR_DEFAULTTOPRIMARY = 1;
        private const int MONITORINFOF_PRIMARY = 1;
        internal static readonly IntPtr Desktop = new IntPtr(0x10010);
        private const long FirstMonitor = 0x10020;
        private static readonly FieldInfo _creatorThread = typeof(Control).GetField("creator_thread", BindingFlags.Instance | BindingFlags.NonPublic);

        private static T Fail<T>(int error, T result)
        {
            StandIn.SetLastError(error);
            return result;
        }

        private static Control Window(IntPtr handle) => handle == IntPtr.Zero || handle == Desktop ? null : Control.FromHandle(handle);

        private static bool IsTopLevel(Control control) => control.Parent == null;

        private static IntPtr HandleOf(Control control) => control == null ? IntPtr.Zero : control.Handle;

        // the thread that created the window's handle (Mono keeps it for InvokeRequired)
        internal static int ThreadOf(Control control) => (_creatorThread?.GetValue(control) as Thread)?.ManagedThreadId ?? 0;

        private static Rectangle ScreenBounds(Control control) => IsTopLevel(control) ? control.Bounds : control.Parent.RectangleToScreen(control.Bounds);

        private static void WriteRect(IntPtr rect, Rectangle r)
        {
            Marshal.WriteInt32(rect, 0, r.Left);
            Marshal.WriteInt32(rect, 4, r.Top);
            Marshal.WriteInt32(rect, 8, r.Right);
            Marshal.WriteInt32(rect, 12, r.Bottom);
        }

        private static uint Style(Control control)
        {
            uint style = IsTopLevel(control) ? WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX : WS_CHILD;
            if (control.Visible) style |= WS_VISIBLE;
            if (!control.Enabled) style |= WS_DISABLED;
            if (control is Form form && form.WindowState == FormWindowState.Minimized) style |= WS_MINIMIZE;
            if (control is Form maximized && maximized.WindowState == FormWindowState.Maximized) style |= WS_MAXIMIZE;
            return style;
        }

        private static Control ActiveWindowOfThisThread()
        {
            var active = Form.ActiveForm;
            return active != null && !active.IsDisposed && ThreadOf(active) == Thread.CurrentThread.ManagedThreadId ? active : null;
        }

        // --- window tree ---

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool WindowFn(IntPtr handle);

        private static readonly WindowFn IsWindow = handle => handle == Desktop || (Window(handle) is Control c && !c.IsDisposed);

        private static readonly WindowFn IsWindowVisible = handle => handle == Desktop || (Window(handle)?.Visible ?? false);

        private static readonly WindowFn IsWindowUnicode = handle => Window(handle) != null; // Windows Forms makes Unicode windows

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr NoArgumentFn();

        private static readonly NoArgumentFn GetDesktopWindow = () => Desktop;

        private static readonly NoArgumentFn GetActiveWindow = () => HandleOf(ActiveWindowOfThisThread());

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr WindowToWindowFn(IntPtr handle);

        // a child's parent; a top-level window has none (only a WS_POPUP window would give its owner)
        private static readonly WindowToWindowFn GetParent = handle =>
        {
            var control = Window(handle);
            if (control == null)
                return Fail(ERROR_INVALID_WINDOW_HANDLE, IntPtr.Zero);
            return IsTopLevel(control) ? IntPtr.Zero : control.Parent.Handle;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr WindowAndIntToWindowFn(IntPtr handle, int value);

        private static readonly WindowAndIntToWindowFn GetAncestor = (handle, flags) =>
        {
            var control = Window(handle);
            if (control == null)
                return IntPtr.Zero; // the desktop has no ancestor
            switch (flags)
            {
                case GA_PARENT:
                    return IsTopLevel(control) ? Desktop : control.Parent.Handle;
                case GA_ROOT:
                case GA_ROOTOWNER:
                    while (!IsTopLevel(control))
                    {
                        control = control.Parent;
                    }
                    while (flags == GA_ROOTOWNER && control is Form form && form.Owner != null)
                    {
                        control = form.Owner;
                    }
                    return control.Handle;
                default:
                    return Fail(ERROR_INVALID_PARAMETER, IntPtr.Zero);
            }
        };

        private static readonly WindowAndIntToWindowFn GetWindow = (handle, command) =>
        {
            var control = Window(handle);
            if (control == null)
                return Fail(ERROR_INVALID_WINDOW_HANDLE, IntPtr.Zero);
            if (command != GW_OWNER)
                return Fail(ERROR_NOT_SUPPORTED, IntPtr.Zero);
            return HandleOf((control as Form)?.Owner);
        };

        private static readonly WindowAndIntToWindowFn GetWindowLongPtrW = (handle, index) =>
        {
            var control = Window(handle);
            if (control == null)
                return Fail(ERROR_INVALID_WINDOW_HANDLE, IntPtr.Zero);
            switch (index)
            {
                case GWL_STYLE:
                    return new IntPtr(Style(control));
                case GWLP_HWNDPARENT:
                    return IsTopLevel(control) ? HandleOf((control as Form)?.Owner) : control.Parent.Handle;
                default:
                    return Fail(ERROR_INVALID_INDEX, IntPtr.Zero);
            }
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool EnumThreadWindowsFn(int threadId, IntPtr enumFunc, IntPtr lParam);

        // the thread's top-level windows; FALSE when the callback stops or when there are none
        private static readonly EnumThreadWindowsFn EnumThreadWindows = (threadId, enumFunc, lParam) =>
        {
            var windows = Application.OpenForms.Cast<Form>().Where(f => f.IsHandleCreated && !f.IsDisposed && IsTopLevel(f) && ThreadOf(f) == threadId).ToList();
            foreach (var form in windows)
            {
                if (!Caller.Call(enumFunc, form.Handle, lParam))
                    return false;
            }
            return windows.Count > 0;
        };

        // --- activation ---

        private static readonly WindowFn SetForegroundWindow = handle =>
        {
            if (!(Window(handle) is Form form))
                return false;
            form.Activate();
            return true;
        };

        // a window of the calling thread; gives the window that was active before
        private static readonly WindowToWindowFn SetActiveWindow = handle =>
        {
            var control = Window(handle);
            if (!(control is Form form) || ThreadOf(form) != Thread.CurrentThread.ManagedThreadId)
                return Fail(ERROR_INVALID_WINDOW_HANDLE, IntPtr.Zero);
            var previous = HandleOf(ActiveWindowOfThisThread());
            form.Activate();
            return previous;
        };

        // --- threads and keyboard focus ---

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetWindowThreadProcessIdFn(IntPtr handle, out int processId);

        // the windows are this process's: gives the thread that created the window, 0 for no window
        private static readonly GetWindowThreadProcessIdFn GetWindowThreadProcessId = (IntPtr handle, out int processId) =>
        {
            var control = Window(handle);
            processId = control == null ? 0 : Process.GetCurrentProcess().Id;
            return control == null ? Fail(ERROR_INVALID_WINDOW_HANDLE, 0) : ThreadOf(control);
        };

        private static readonly Type _xplatUI = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");

        // the window that has Mono's keyboard focus, if it is one of the calling thread's
        private static IntPtr FocusOfThisThread()
        {
            var focus = (IntPtr)_xplatUI.GetMethod("GetFocus", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
            return Window(focus) is Control control && ThreadOf(control) == Thread.CurrentThread.ManagedThreadId ? focus : IntPtr.Zero;
        }

        private static readonly NoArgumentFn GetFocus = FocusOfThisThread;

        // moves Mono's keyboard focus to the window (which gets WM_SETFOCUS, the one losing it WM_KILLFOCUS); gives the window that had it
        private static readonly WindowToWindowFn SetFocus = handle =>
        {
            if (Window(handle) == null)
                return Fail(ERROR_INVALID_WINDOW_HANDLE, IntPtr.Zero);
            var previous = FocusOfThisThread();
            _xplatUI.GetMethod("SetFocus", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new object[] { handle });
            return previous;
        };

        // --- rectangles and positions ---

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool WindowRectFn(IntPtr handle, IntPtr rect);

        private static readonly WindowRectFn GetWindowRect = (handle, rect) =>
        {
            if (handle == Desktop)
            {
                WriteRect(rect, SystemInformation.VirtualScreen);
                return true;
            }
            var control = Window(handle);
            if (control == null)
                return Fail(ERROR_INVALID_WINDOW_HANDLE, false);
            WriteRect(rect, ScreenBounds(control));
            return true;
        };

        private static readonly WindowRectFn GetClientRect = (handle, rect) =>
        {
            if (handle == Desktop)
            {
                WriteRect(rect, new Rectangle(Point.Empty, SystemInformation.VirtualScreen.Size));
                return true;
            }
            var control = Window(handle);
            if (control == null)
                return Fail(ERROR_INVALID_WINDOW_HANDLE, false);
            WriteRect(rect, new Rectangle(Point.Empty, control.ClientSize));
            return true;
        };

        // Points in the client area of one window (or the screen, for no window) into another's; gives the
        // horizontal offset in the low word and the vertical one in the high word.
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int MapWindowPointsFn(IntPtr from, IntPtr to, IntPtr points, int count);

        private static readonly MapWindowPointsFn MapWindowPoints = (from, to, points, count) =>
        {
            Point Origin(IntPtr handle)
            {
                var control = Window(handle);
                return control == null ? Point.Empty : control.PointToScreen(Point.Empty);
            }
            if ((from != IntPtr.Zero && from != Desktop && Window(from) == null) || (to != IntPtr.Zero && to != Desktop && Window(to) == null))
                return Fail(ERROR_INVALID_WINDOW_HANDLE, 0);
            Point a = Origin(from), b = Origin(to);
            int dx = a.X - b.X, dy = a.Y - b.Y;
            for (var i = 0; i < count; i++)
            {
                Marshal.WriteInt32(points, i * 8, Marshal.ReadInt32(points, i * 8) + dx);
                Marshal.WriteInt32(points, i * 8 + 4, Marshal.ReadInt32(points, i * 8 + 4) + dy);
            }
            return (dx & 0xFFFF) | (dy << 16);
        };

        // x and y are in the parent's client area for a child window, on the screen for a top-level one.
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool SetWindowPosFn(IntPtr handle, IntPtr insertAfter, int x, int y, int cx, int cy, int flags);

        private static readonly SetWindowPosFn SetWindowPos = (handle, insertAfter, x, y, cx, cy, flags) =>
        {
            var control = Window(handle);
            if (control == null)
                return Fail(ERROR_INVALID_WINDOW_HANDLE, false);
            if ((flags & SWP_NOMOVE) == 0)
            {
                control.Location = new Point(x, y);
            }
            if ((flags & SWP_NOSIZE) == 0)
            {
                control.Size = new Size(cx, cy);
            }
            if ((flags & SWP_NOZORDER) == 0)
            {
                var value = insertAfter.ToInt64();
                if (value == 0) control.BringToFront();                         // HWND_TOP
                else if (value == 1) control.SendToBack();                      // HWND_BOTTOM
                else if (value == -1 && control is Form top) top.TopMost = true; // HWND_TOPMOST
                else if (value == -2 && control is Form other) other.TopMost = false; // HWND_NOTOPMOST
            }
            if ((flags & SWP_SHOWWINDOW) != 0)
            {
                control.Visible = true;
            }
            if ((flags & SWP_HIDEWINDOW) != 0)
            {
                control.Visible = false;
            }
            if ((flags & SWP_NOACTIVATE) == 0 && control is Form form && form.Visible)
            {
                form.Activate();
            }
            return true;
        };

        // --- monitors ---

        private static IntPtr MonitorHandle(Screen screen) => new IntPtr(FirstMonitor + Array.IndexOf(Screen.AllScreens, Screen.AllScreens.First(s => s.DeviceName == screen.DeviceName)));

        // the monitor the window is most on; a window that is on none gives the primary or the nearest one, or none
        private static readonly WindowAndIntToWindowFn MonitorFromWindow = (handle, flags) =>
        {
            var control = Window(handle);
            var bounds = control != null ? ScreenBounds(control) : handle == Desktop ? SystemInformation.VirtualScreen : Rectangle.Empty;
            if (!Screen.AllScreens.Any(s => s.Bounds.IntersectsWith(bounds)))
            {
                if (flags == MONITOR_DEFAULTTONULL)
                    return IntPtr.Zero;
                if (flags == MONITOR_DEFAULTTOPRIMARY || bounds.IsEmpty)
                    return MonitorHandle(Screen.PrimaryScreen);
            }
            return MonitorHandle(Screen.FromRectangle(bounds));
        };

        // Calls a WNDENUMPROC given by the caller (not an export: outside the class's delegate fields).
        private static class Caller
        {
            public static readonly Func<IntPtr, IntPtr, IntPtr, bool> Call = Make();

            private static Func<IntPtr, IntPtr, IntPtr, bool> Make()
            {
                var method = new DynamicMethod("CallEnumProc", typeof(bool), new[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr) }, typeof(User32Windows).Module);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldarg_2);
                il.Emit(OpCodes.Ldarg_0);
                il.EmitCalli(OpCodes.Calli, CallingConvention.Winapi, typeof(bool), new[] { typeof(IntPtr), typeof(IntPtr) });
                il.Emit(OpCodes.Ret);
                return (Func<IntPtr, IntPtr, IntPtr, bool>)method.CreateDelegate(typeof(Func<IntPtr, IntPtr, IntPtr, bool>));
            }
        }

        // MONITORINFO { DWORD cbSize; RECT rcMonitor; RECT rcWork; DWORD dwFlags; }
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool GetMonitorInfoFn(IntPtr monitor, IntPtr info);

        private static readonly GetMonitorInfoFn GetMonitorInfo = (monitor, info) =>
        {
            var screens = Screen.AllScreens;
            var index = monitor.ToInt64() - FirstMonitor;
            if (index < 0 || index >= screens.Length || Marshal.ReadInt32(info) < 40)
                return Fail(ERROR_INVALID_PARAMETER, false);
            var screen = screens[index];
            WriteRect(info + 4, screen.Bounds);
            WriteRect(info + 20, screen.WorkingArea);
            Marshal.WriteInt32(info, 36, screen.Primary ? MONITORINFOF_PRIMARY : 0);
            return true;
        };
    }

    [StandInFor("kernel32")]
    internal static class Kernel32Threads
    {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetCurrentThreadIdFn();

        private static readonly GetCurrentThreadIdFn GetCurrentThreadId = () => Thread.CurrentThread.ManagedThreadId;
    }
}
