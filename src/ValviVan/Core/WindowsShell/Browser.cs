using System;
using System.Diagnostics;
using ShellN;
using IServiceProvider = ShellN.IServiceProvider;

namespace ValviVan.Core.WindowsShell
{
    public sealed class Browser
    {
        internal IShellBrowser _browser;
        internal readonly IWebBrowser2 _webBrowser;

        Lazy<Process> _process;
        int _processId;

        public static Browser FromNativeObject(object obj)
        {
            // An existing wrapper is returned as is. A shell browser is wrapped directly, and a
            // web browser is mapped to its top-level shell browser. Anything else yields null.
            var thisBrowser = obj as Browser;
            if (thisBrowser != null)
            {
                return thisBrowser;
            }

            var browser = obj as IShellBrowser;
            if (browser != null)
            {
                return new Browser(browser);

            }

            var webBrowser = obj as IWebBrowser2;
            if (webBrowser != null)
            {
                var serviceProvider = (IServiceProvider)webBrowser;
                if (serviceProvider == null)
                    return null;
                object topBrowser;
                serviceProvider.QueryService(Extensions.SID_STopLevelBrowser, typeof(IShellBrowser).GUID, out topBrowser);
                browser = topBrowser as IShellBrowser;
                if (browser != null)
                {
                    return new Browser(browser);
                }
            }
            return null;
        }

        /// <summary>
        /// Gives the top-level shell browser that hosts the view, or null if the service provides
        /// none.
        /// </summary>
        internal static IShellBrowser FromView(IShellView view)
        {
            var serviceProvider = (IServiceProvider)view;
            if (serviceProvider == null)
                return null;
            object topBrowser;
            serviceProvider.QueryService(Extensions.SID_STopLevelBrowser, typeof(IShellBrowser).GUID, out topBrowser);
            return topBrowser as IShellBrowser;
        }

        internal Browser(IShellBrowser browser)
        {
            // The process is loaded only on first use, and through ProcessId, so an id assigned
            // later is honored.
            _process = new Lazy<Process>(() => ShellContext.LoadProcess(ProcessId));
            _browser = browser;
            // The web browser object is reached through the top-level browser's service provider.
            // If any step yields nothing, _webBrowser stays null and the Browser works with the
            // shell browser alone.
            var srp = browser as IServiceProvider;
            if (srp != null)
            {
                object topBrowser;
                srp.QueryService(Extensions.SID_STopLevelBrowser, typeof(IServiceProvider).GUID, out topBrowser);
                var trsp = topBrowser as IServiceProvider;
                if (trsp != null)
                {
                    object browserApp;
                    trsp.QueryService(typeof(IWebBrowserApp).GUID, typeof(IWebBrowser2).GUID, out browserApp);
                    _webBrowser = browserApp as IWebBrowser2;
                }
            }
        }

        [System.ComponentModel.Browsable(false)]
        public object NativeObject
        {
            get { return _browser; }
        }

        [System.ComponentModel.Browsable(false)]
        public object NativeIDispatchObject
        {
            get { return _webBrowser; }
        }

        public int ProcessId
        {
            get
            {
                // A nonzero id set through the setter wins. Otherwise the id is worked out again
                // on every read and never cached here.
                if (_processId != 0)
                {
                    return _processId;
                }
                // Here MUST try using the view process ID first, because if called from another process, this window might not even be recognized!!!
                var view = View;
                if (view != null && view.ProcessId != 0)
                {
                    return view.ProcessId;
                }
                return ValviVan.Core.Utilities.WindowsUtilities.GetWindowProcessId(Hwnd);
            }
            internal set
            {
                // The same id keeps the existing Lazy, so an already loaded process is not loaded
                // again.
                if (_processId == value)
                    return;
                _processId = value;
                // A new Lazy is created so the next Process read loads the process for the new id
                // instead of returning one cached for the old id.
                _process = new Lazy<Process>(() => ShellContext.LoadProcess(ProcessId));
            }
        }

        public Process Process
        {
            get
            {
                var process = _process.Value;
                // Lazy keeps a null result, so this fallback to the view's process runs on every
                // read once loading has failed.
                if (process == null)
                {
                    var view = View;
                    if (view == null)
                    {
                        return null;
                    }
                    process = view.Process;
                }
                return process;
            }
        }

        [ShellBrowsable("ObjectEditor")]
        public View View
        {
            get
            {
                IShellView view;
                // The returned error code is not checked, so View can be null when there is no
                // active view.
                _browser.QueryActiveShellView(out view);

                // Ignore possible error, since at least, we have a browser window and can do basic stuff.
                return View.FromNativeObject(view);
            }
        }

        public IntPtr Hwnd
        {
            get
            {
                // GetWindow writes the handle into this pointer-sized buffer, which must be read
                // before the buffer is disposed.
                using (var hwnd = new ComMemory(IntPtr.Size))
                {
                    _browser.GetWindow(hwnd.Pointer);
                    return System.Runtime.InteropServices.Marshal.ReadIntPtr(hwnd.Pointer);
                }
            }
        }

        #region BrowserProxy

        public int Quit(bool throwOnError = true)
        {
            // Without a web browser object there is nothing to quit, and 0 is returned as if it
            // succeeded.
            if (_webBrowser == null)
                return 0;
            return _webBrowser.Quit().ThrowOnError(throwOnError);
        }

        public int SetStatusText(string text, bool throwOnError = true)
        {
            return _browser.SetStatusTextSB(text).ThrowOnError(throwOnError);
        }

        public IntPtr GetControlHwnd(FCW id, bool throwOnError = true)
        {
            IntPtr ptr;
            _browser.GetControlWindow(id, out ptr).ThrowOnError(throwOnError);
            return ptr;
        }

        public int BrowseTo(Item item, SBSP flags = SBSP.SBSP_DEFBROWSER, bool throwOnError = true)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // The pidl from the item is freed when this block ends, after BrowseObject has used
            // it.
            using (var idl = item.GetPidl(throwOnError))
            {
                var hr = _browser.BrowseObject(idl.Pointer, flags);
                return hr.ThrowOnError(throwOnError);
            }
        }

        /// <summary>Navigates to the specified item.</summary>
        /// <param name="item">The item or <see cref="ShellFolder"/> that implements <see cref="IWithIdList"/>.</param>
        /// <param name="flags">The <see cref="SBSP"/> flags used to control the browse operation. The default is <see cref="SBSP.SBSP_DEFBROWSER"/>.</param>
        /// <param name="throwOnError">If <c>true</c>, exceptions will be thrown on error; otherwise, the method returns an error code upon an error.</param>
        public int BrowseTo(IWithIdList item, SBSP flags = SBSP.SBSP_DEFBROWSER, bool throwOnError = true)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            return BrowseTo(item.IdList, flags, throwOnError);
        }

        /// <summary>Navigates to the specified <see cref="ShellItemIdList"/>.</summary>
        /// <param name="idList">The <see cref="ShellItemIdList"/> object.</param>
        /// <param name="flags">The <see cref="SBSP"/> flags used to control the browse operation. The default is <see cref="SBSP.SBSP_DEFBROWSER"/>.</param>
        /// <param name="throwOnError">If <c>true</c>, exceptions will be thrown on error; otherwise, the method returns an error code upon an error.</param>
        public int BrowseTo(ShellItemIdList idList, SBSP flags = SBSP.SBSP_DEFBROWSER, bool throwOnError = true)
        {
            if (idList == null)
            {
                throw new ArgumentNullException("idList");
            }

            // Cleans up pidl on exiting
            using (var pidl = new ComMemory(idList.CopyToPointer(), 0))
            {
                var hr = _browser.BrowseObject(pidl.Pointer, flags);
                return hr.ThrowOnError(throwOnError);
            }
        }

        /// <summary>Navigates to the specified item identifier list pointer.</summary>
        /// <param name="pidl">The pointer to the item identifier list.</param>
        /// <param name="flags">The <see cref="SBSP"/> flags used to control the browse operation. The default is <see cref="SBSP.SBSP_DEFBROWSER"/>.</param>
        /// <param name="throwOnError">If <c>true</c>, exceptions will be thrown on error; otherwise, the method returns an error code upon an error.</param>
        public int BrowseTo(IntPtr pidl, SBSP flags = SBSP.SBSP_DEFBROWSER, bool throwOnError = true)
        {
            if (pidl == IntPtr.Zero)
            {
                throw new ArgumentException(null, "pidl");
            }
            // The caller keeps ownership of pidl, and this method does not free it.
            return _browser.BrowseObject(pidl, flags).ThrowOnError(throwOnError);
        }

        #endregion

        public override string ToString()
        {
            // Each call asks the browser for its window again, so the text is the current handle
            // as a number.
            return Hwnd.ToString();
        }
    }
}
