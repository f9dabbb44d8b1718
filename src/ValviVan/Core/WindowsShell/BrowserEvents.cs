/*
 * Subscribes to a web browser control's DWebBrowserEvents2 event dispinterface and turns selected
 * COM event calls into .NET events. The public constructors accept either a Browser wrapper or a
 * raw IWebBrowser2. GetBrowser reduces both to the native interface, which is handed with the
 * dispinterface id to DispatchEvents; that class finds the connection point and registers this
 * object as the sink. Each incoming call reaches OnEvent, which first raises the base Event for
 * every dispid and then raises the named event for the nine ids that have one.
 */
using ShellN;
using System;
using System.Runtime.InteropServices;
using WdkN = Microsoft.Win32;

namespace ValviVan.Core.WindowsShell
{
    public sealed class BrowserEvents : DispatchEvents
    {
        /// <summary>
        /// Dispatch ids of the browser event interfaces. Only those matched in OnEvent raise a
        /// named event; all others reach subscribers solely through the base Event, with their raw
        /// DispId.
        /// </summary>
        private const Int32 DISPID_BEFORENAVIGATE = 100;
        private const Int32 DISPID_NAVIGATECOMPLETE = 101;
        private const Int32 DISPID_STATUSTEXTCHANGE = 102;
        private const Int32 DISPID_QUIT = 103;
        private const Int32 DISPID_DOWNLOADCOMPLETE = 104;
        private const Int32 DISPID_COMMANDSTATECHANGE = 105;
        private const Int32 DISPID_DOWNLOADBEGIN = 106;
        private const Int32 DISPID_NEWWINDOW = 107;
        private const Int32 DISPID_PROGRESSCHANGE = 108;
        private const Int32 DISPID_WINDOWMOVE = 109;
        private const Int32 DISPID_WINDOWRESIZE = 110;
        private const Int32 DISPID_WINDOWACTIVATE = 111;
        private const Int32 DISPID_PROPERTYCHANGE = 112;
        private const Int32 DISPID_TITLECHANGE = 113;
        private const Int32 DISPID_TITLEICONCHANGE = 114;
        private const Int32 DISPID_FRAMEBEFORENAVIGATE = 200;
        private const Int32 DISPID_FRAMENAVIGATECOMPLETE = 201;
        private const Int32 DISPID_FRAMENEWWINDOW = 204;
        private const Int32 DISPID_BEFORENAVIGATE2 = 250;
        private const Int32 DISPID_NEWWINDOW2 = 251;
        private const Int32 DISPID_NAVIGATECOMPLETE2 = 252;
        private const Int32 DISPID_ONQUIT = 253;
        private const Int32 DISPID_ONVISIBLE = 254;
        private const Int32 DISPID_ONTOOLBAR = 255;
        private const Int32 DISPID_ONMENUBAR = 256;
        private const Int32 DISPID_ONSTATUSBAR = 257;
        private const Int32 DISPID_ONFULLSCREEN = 258;
        private const Int32 DISPID_DOCUMENTCOMPLETE = 259;
        private const Int32 DISPID_ONTHEATERMODE = 260;
        private const Int32 DISPID_ONADDRESSBAR = 261;
        private const Int32 DISPID_WINDOWSETRESIZABLE = 262;
        private const Int32 DISPID_WINDOWCLOSING = 263;
        private const Int32 DISPID_WINDOWSETLEFT = 264;
        private const Int32 DISPID_WINDOWSETTOP = 265;
        private const Int32 DISPID_WINDOWSETWIDTH = 266;
        private const Int32 DISPID_WINDOWSETHEIGHT = 267;
        private const Int32 DISPID_CLIENTTOHOSTWINDOW = 268;
        private const Int32 DISPID_SETSECURELOCKICON = 269;
        private const Int32 DISPID_FILEDOWNLOAD = 270;
        private const Int32 DISPID_NAVIGATEERROR = 271;
        private const Int32 DISPID_PRIVACYIMPACTEDSTATECHANGE = 272;
        private const Int32 DISPID_NEWWINDOW3 = 273;
        private const Int32 DISPID_VIEWUPDATE = 281;
        private const Int32 DISPID_SETPHISHINGFILTERSTATUS = 282;
        private const Int32 DISPID_WINDOWSTATECHANGED = 283;
        private const Int32 DISPID_NEWPROCESS = 284;
        private const Int32 DISPID_THIRDPARTYURLBLOCKED = 285;
        private const Int32 DISPID_REDIRECTXDOMAINBLOCKED = 286;
        private const Int32 DISPID_WEBWORKERSTARTED = 288;
        private const Int32 DISPID_WEBWORKERFINISHED = 289;
        private const Int32 DISPID_BEFORESCRIPTEXECUTE = 290;

        /// <summary>
        /// Interface id passed to DispatchEvents, which uses it both to find the connection point
        /// on the browser and to answer QueryInterface for the sink.
        /// </summary>
        static private Guid DIID_DWebBrowserEvents2 = new Guid("34a715a0-6587-11d0-924a-0020afc7ac4d");

        /// <summary>
        /// Each named event receives the same DispatchEventArgs instance as the base Event, so a
        /// Result set by any handler is what Invoke writes back to the caller.
        /// </summary>
        public event EventHandler<DispatchEventArgs> DownloadComplete;
        public event EventHandler<DispatchEventArgs> CommandStateChange;
        public event EventHandler<DispatchEventArgs> DownloadBegin;
        public event EventHandler<DispatchEventArgs> ProgressChange;
        public event EventHandler<DispatchEventArgs> TitleChange;
        public event EventHandler<DispatchEventArgs> NavigateComplete2;
        public event EventHandler<DispatchEventArgs> OnQuit;
        public event EventHandler<DispatchEventArgs> DocumentComplete;
        public event EventHandler<DispatchEventArgs> ViewUpdate;

        /// <summary>
        /// GetBrowser extracts the wrapper's native IWebBrowser2 before the private constructor
        /// runs.
        /// </summary>
        public BrowserEvents(Browser browser) : this(GetBrowser(browser))
        {
        }

        public BrowserEvents(Object browser) : this(GetBrowser(browser))
        {
        }

        /// <summary>
        /// Resolves the object to connect to. A Browser yields its wrapped native control and an
        /// IWebBrowser2 is used as is. Null throws ArgumentNullException and any other type throws
        /// ArgumentException.
        /// </summary>
        static private IWebBrowser2 GetBrowser(Object view)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }
            if (view is Browser res)
            {
                return res._webBrowser;
            }
            if (!(view is IWebBrowser2 res2))
            {
                throw new ArgumentException(null, nameof(view));
            }
            return res2;
        }

        /// <summary>
        /// The base constructor has already advised the sink by the time Browser is assigned here.
        /// Browser is built from the same native object the events come from.
        /// </summary>
        private BrowserEvents(IWebBrowser2 browser) : base(DIID_DWebBrowserEvents2, browser)
        {
            Browser = Browser.FromNativeObject(browser);
        }

        public Browser Browser { get; }

        protected override void OnEvent(Object sender, DispatchEventArgs e)
        {
            // Calling the base first raises the generic Event before any named event, for every
            // dispid, including those with no case below.
            base.OnEvent(sender, e);

            // Example: a call with DispId 259 matches DISPID_DOCUMENTCOMPLETE and raises
            // DocumentComplete after Event. An id such as 250 matches no case and stops after
            // Event.
            switch (e.DispId)
            {
                case DISPID_DOWNLOADCOMPLETE:
                    DownloadComplete?.Invoke(this, e);
                    break;
                case DISPID_COMMANDSTATECHANGE:
                    CommandStateChange?.Invoke(this, e);
                    break;
                case DISPID_DOWNLOADBEGIN:
                    DownloadBegin?.Invoke(this, e);
                    break;
                case DISPID_PROGRESSCHANGE:
                    ProgressChange?.Invoke(this, e);
                    break;
                case DISPID_TITLECHANGE:
                    TitleChange?.Invoke(this, e);
                    break;
                case DISPID_NAVIGATECOMPLETE2:
                    NavigateComplete2?.Invoke(this, e);
                    break;
                case DISPID_ONQUIT:
                    OnQuit?.Invoke(this, e);
                    break;
                case DISPID_DOCUMENTCOMPLETE:
                    DocumentComplete?.Invoke(this, e);
                    break;
                case DISPID_VIEWUPDATE:
                    ViewUpdate?.Invoke(this, e);
                    break;
            }
        }
    }
}
