/*
 * Base class for preview handlers, which the host drives through IPreviewHandler,
 * IPreviewHandlerVisuals and IOleWindow. Each explicit interface member traces its call, forwards
 * to a protected virtual method and returns S_OK, so derived classes change behaviour by
 * overriding those methods. A derived class implements DoPreview and stores its own window in
 * Handle. The parent window and its rectangle are stored even while Handle is zero, so a window
 * created later in DoPreview can read ParentHandle and ParentBounds. Once Handle is set, later
 * parent and bounds changes reparent and move that window.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using HRESULTS = ShellN.HRESULT;

namespace ValviVan.Core.Handlers
{
    using ShellN;
    using Utilities;
    using WindowsShell;

    /// <summary>
    /// The super class of preview handlers, which can draw content in a specific area in an Explorer Window.
    /// </summary>
    [ComVisible(true)]
    public abstract class PreviewHandler : Handler, IPreviewHandler, IPreviewHandlerVisuals, IOleWindow
    {
        #region Constructors

        protected PreviewHandler()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Stays zero until SetWindow is called; GetWindow reports this value to the host.
        /// </summary>
        protected IntPtr ParentHandle { get; private set; }

        protected RECT ParentBounds { get; private set; }

        /// <summary>
        /// Zero means no window yet; reparenting, resizing and focusing are all skipped while it is
        /// zero.
        /// </summary>
        protected virtual IntPtr Handle { get; set; }

        /// <summary>
        /// Only ContextSensitiveHelp writes this flag; the base class never reads it.
        /// </summary>
        protected virtual bool EnterHelpMode { get; set; }

        #endregion Properties

        #region Methods

        #region Life cycle

        /// <summary>
        /// Preview the item.
        /// </summary>
        protected abstract void DoPreview();

        /// <summary>
        /// Only clears the stored handle and does not destroy any window, so an override that owns
        /// a window must release it itself before calling this.
        /// </summary>
        protected virtual void Unload()
        {
            Handle = IntPtr.Zero;
        }

        #endregion Life cycle

        #region Window

        /// <summary>
        /// A zero parent handle is still stored, and the bounds are still applied; only the
        /// reparenting is skipped.
        /// </summary>
        protected virtual void SetParentWindow(IntPtr parentHandle, RECT parentBounds)
        {
            ParentHandle = parentHandle;

            if (parentHandle != IntPtr.Zero)
            {
                var handle = Handle;
                if (handle != IntPtr.Zero)
                    WindowsUtilities.SetParent(handle, parentHandle);
            }

            // Bounds are applied after reparenting so that the position is taken in the new
            // parent's client coordinates.
            SetParentBounds(parentBounds);
        }

        protected virtual void SetParentBounds(RECT parentBounds)
        {
            ParentBounds = parentBounds;

            var handle = Handle;
            // Both the position and the size follow the parent rectangle. For example, left 10,
            // top 20, right 410, bottom 320 places the window at 10, 20 and sizes it to 400 by 300.
            if (handle != IntPtr.Zero)
                WindowsUtilities.SetWindowPos(
                    handle,
                    IntPtr.Zero,
                    parentBounds.left,
                    parentBounds.top,
                    parentBounds.Width,
                    parentBounds.Height,
                    SWP.SWP_NOZORDER | SWP.SWP_NOACTIVATE);
        }

        /// <summary>
        /// Passes the keystroke to the host frame found through Site; when the site does not expose
        /// IPreviewHandlerFrame, the message is dropped.
        /// </summary>
        protected virtual void TranslateAcceleratorW(MSG msg)
        {
            var previewHandlerFrame = Site as IPreviewHandlerFrame;
            if (previewHandlerFrame != null)
            {
                var hr = previewHandlerFrame.TranslateAcceleratorW(ref msg);
                // A failing HRESULT from the frame becomes an exception, which reaches the host as
                // a failure of TranslateAcceleratorW.
                hr.ThrowOnError();
            }
        }

        #endregion Window

        #region Visuals

        /// <summary>
        /// The three visual hooks do nothing by default; the host's colours and font take effect
        /// only where a derived class overrides them.
        /// </summary>
        protected virtual void SetTextColor(int color)
        { }

        protected virtual void SetBackgroundColor(int color)
        { }

        protected virtual void SetFont(LOGFONT font)
        { }

        protected virtual void SetFocus()
        {
            // Focus moves only once a window exists; before that the call does nothing and still
            // reports success.
            var handle = Handle;
            if (handle != IntPtr.Zero)
                WindowsUtilities.SetFocus(handle);
        }

        #endregion Visuals

        #region IPreviewHandler

        HRESULT IPreviewHandler.SetWindow(IntPtr hwnd, ref RECT prc)
        {
            Trace(TraceLevel.Verbose, "hwnd:" + hwnd.ToString() + " prc:" + prc.ToString());

            // hwnd may be zero, in which case only the rectangle is stored and applied.
            SetParentWindow(hwnd, prc);

            return HRESULTS.S_OK;
        }

        HRESULT IPreviewHandler.SetRect(ref RECT prc)
        {
            Trace(TraceLevel.Verbose, "prc:" + prc);

            SetParentBounds(prc);

            return HRESULTS.S_OK;
        }

        HRESULT IPreviewHandler.DoPreview()
        {
            Trace(TraceLevel.Verbose, string.Empty);

            // An exception thrown by the derived DoPreview propagates to the host instead of this
            // S_OK.
            DoPreview();
            return HRESULTS.S_OK;
        }

        HRESULT IPreviewHandler.Unload()
        {
            Trace(TraceLevel.Verbose, string.Empty);

            Unload();
            return HRESULTS.S_OK;
        }

        HRESULT IPreviewHandler.SetFocus()
        {
            Trace(TraceLevel.Verbose, string.Empty);

            SetFocus();
            return HRESULTS.S_OK;
        }

        HRESULT IPreviewHandler.QueryFocus(IntPtr phwnd)
        {
            Trace(TraceLevel.Verbose, string.Empty);

            // phwnd points at the caller's HWND slot; a null pointer has nowhere to write, so the
            // call is rejected.
            if (phwnd == IntPtr.Zero)
                return HRESULTS.E_INVALIDARG;

            {
                // GetFocus returns whichever window holds focus on this thread, which need not be
                // this handler's window.
                var focusHandle = WindowsUtilities.GetFocus();
                Marshal.WriteIntPtr(phwnd, focusHandle);
            }

            return HRESULTS.S_OK;
        }

        HRESULT IPreviewHandler.TranslateAcceleratorW(ref MSG pmsg)
        {
            Trace(TraceLevel.Verbose, "msg:" + pmsg.message.ToString() + " wParam:" + pmsg.wParam.ToHex() + " lParam:" + pmsg.lParam.ToHex());

            // The MSG is passed on by value, so changes made to it further down do not reach the
            // host's copy.
            TranslateAcceleratorW(pmsg);
            return HRESULTS.S_OK;
        }

        #endregion IPreviewHandler

        #region IOleWindow

        HRESULT IOleWindow.GetWindow(IntPtr phwnd)
        {
            Trace(TraceLevel.Verbose, string.Empty);

            if (phwnd == IntPtr.Zero)
                return HRESULTS.E_INVALIDARG;

            // The parent window is reported, not Handle; it is zero before SetWindow.
            Marshal.WriteIntPtr(phwnd, ParentHandle);

            return HRESULTS.S_OK;
        }

        HRESULT IOleWindow.ContextSensitiveHelp(bool enterMode)
        {
            Trace(TraceLevel.Verbose, "enterMode:" + enterMode.ToString());

            EnterHelpMode = enterMode;

            return HRESULTS.S_OK;
        }

        #endregion IOleWindow

        #region IPreviewHandlerVisuals

        HRESULT IPreviewHandlerVisuals.SetBackgroundColor(int color)
        {
            Trace(TraceLevel.Verbose, "color:" + color.ToHex());

            SetBackgroundColor(color);
            return HRESULTS.S_OK;
        }

        HRESULT IPreviewHandlerVisuals.SetFont(ref LOGFONT plf)
        {
            // The struct is passed on by value, so the override gets a copy of the host's LOGFONT.
            Trace(TraceLevel.Verbose, "faceName:" + plf.lfFaceName);

            SetFont(plf);
            return HRESULTS.S_OK;
        }

        HRESULT IPreviewHandlerVisuals.SetTextColor(int color)
        {
            Trace(TraceLevel.Verbose, "color:" + color.ToHex());

            SetTextColor(color);
            return HRESULTS.S_OK;
        }

        #endregion IPreviewHandlerVisuals

        #endregion Methods
    }
}
