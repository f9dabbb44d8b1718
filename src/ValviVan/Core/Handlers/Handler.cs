/*
 * Base class for shell handlers that the host sets up through one of three initialization
 * interfaces. Each initializer stores the access mode and its own source (stream, file path or
 * shell item) in properties that derived handlers read later; the sources not used by that call
 * stay null. The class also keeps the host's site object and answers interface queries on it. Its
 * registration methods pass the concrete runtime type to ComServer, so the derived handler is what
 * gets registered.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using HRESULTS = ShellN.HRESULT;

namespace ValviVan.Core.Handlers
{
    using Utilities;
    using WindowsShell;
    using ShellN;

    /// <summary>
    /// Derived classes should read only the source property that matches the Initialize overload
    /// the host called.
    /// </summary>
    [ComVisible(true)]
    public abstract class Handler : IInitializeWithItem, IInitializeWithFile, IInitializeWithStream, IObjectWithSite
    {
        #region Constructors

        protected Handler()
        {
            // GetType() reports the concrete derived handler, not this abstract base.
            Trace(TraceLevel.Info, "Handler ctor " + GetType().FullName, ".ctor");
        }

        #endregion Constructors

        #region Properties

        public STGM Mode { get; private set; }

        public Item Item { get; private set; }

        public string FilePath { get; private set; }

        public Stream Stream { get; private set; }

        protected IStream NativeStream { get; private set; }

        /// <summary>
        /// Direct Access to the Site property from IObjectWithSite. The obtained object is the one the client
        /// has set. Derived classes may read and write it to get/set their own object.
        /// </summary>
        protected virtual object Site { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The compiler fills methodName with the calling member's name, so each trace line is
        /// prefixed with the member that wrote it.
        /// </summary>
        protected virtual void Trace(TraceLevel level, string value, [CallerMemberName] string methodName = null)
        {
            ShellFolderServer.Trace(level, methodName + ": " + value);
        }

        #region IInitializeWith

        HRESULT IInitializeWithStream.Initialize(IStream pstream, STGM grfMode)
        {
            Trace(TraceLevel.Verbose, "stream:" + pstream + " mode: " + grfMode.ToString());
            // Throwing here rather than returning an HRESULT still fails the call, because an
            // exception that reaches a COM caller is reported to it as a failure HRESULT.
            if (pstream == null) throw new ArgumentNullException("pstream");

            Mode = grfMode;
            NativeStream = pstream;
            // The raw IStream is also kept in NativeStream for derived code that needs the COM
            // interface rather than the .NET wrapper.
            Stream = new StreamOnIStream(NativeStream);

            return HRESULTS.S_OK;
        }

        HRESULT IInitializeWithFile.Initialize(string pszFilePath, STGM grfMode)
        {
            Trace(TraceLevel.Verbose, "pszFilePath:" + pszFilePath + " mode: " + grfMode.ToString());
            if (pszFilePath == null) throw new ArgumentNullException("pszFilePath");

            Mode = grfMode;
            // Only the path is stored; the file is not opened or checked here.
            FilePath = pszFilePath;

            return HRESULTS.S_OK;
        }

        HRESULT IInitializeWithItem.Initialize(IShellItem psi, STGM grfMode)
        {
            Trace(TraceLevel.Verbose, "psi:" + psi + " mode: " + grfMode.ToString());
            if (psi == null) throw new ArgumentNullException("psi");

            Mode = grfMode;
            // The native IShellItem is wrapped so derived handlers work with the Item type.
            Item = new Item(psi);

            return HRESULTS.S_OK;
        }

        #endregion IInitializeWith

        #region Register

        /// <summary>
        /// Register out-of-process COM component.
        /// </summary>
        /// <param name="assemblyPath">It is usually left null; otherwise the path of the assembly to register.</param>
        /// <param name="mode">The registration mode.</param>
        public virtual void RegisterOutOfProcess(RegistrationMode mode, string assemblyPath = null)
        {
            // None is rejected so that ComServer always receives a concrete registration mode.
            if (mode == RegistrationMode.None) throw new ArgumentException(null, "mode");
            Trace(TraceLevel.Info, "mode: " + mode.ToString());

            ComServer.RegisterOutOfProcessComObject(mode, GetType(), assemblyPath);
        }

        public virtual void RegisterInProcess(RegistrationMode mode)
        {
            if (mode == RegistrationMode.None) throw new ArgumentException(null, "mode");
            Trace(TraceLevel.Info, "mode: " + mode.ToString());

            ComServer.RegisterNetFrameworkInprocessComObject(mode, GetType());
        }

        public virtual void Unregister(RegistrationMode mode)
        {
            if (mode == RegistrationMode.None) throw new ArgumentException(null, "mode");
            Trace(TraceLevel.Info, "mode: " + mode.ToString());

            ComServer.UnregisterComObject(mode, GetType());
        }

        #endregion Register

        #region IObjectWithSite

        HRESULT IObjectWithSite.SetSite(object pUnkSite)
        {
            // Setting a null site clears it, and GetSite then answers E_NOINTERFACE.
            Site = pUnkSite;

            return HRESULTS.S_OK;
        }

        HRESULT IObjectWithSite.GetSite(Guid riid, out IntPtr ppvSite)
        {
            // With no site, the out pointer is set to zero before the failure code is returned.
            if (Site == null)
            {
                ppvSite = IntPtr.Zero;
                return HRESULTS.E_NOINTERFACE;
            }

            var pUnkSite = IntPtr.Zero;
            try
            {
                // An exception here is swallowed; the pointer stays zero and the next check
                // returns E_NOINTERFACE.
                pUnkSite = Marshal.GetIUnknownForObject(Site);
            }
            catch { }
            if (pUnkSite == IntPtr.Zero)
            {
                ppvSite = IntPtr.Zero;
                return HRESULTS.E_NOINTERFACE;
            }
            // QueryInterface adds a reference to the returned pointer for the caller, so releasing
            // the IUnknown taken from GetIUnknownForObject leaves only the caller's reference.
            var hr = Marshal.QueryInterface(pUnkSite, ref riid, out ppvSite);
            Marshal.Release(pUnkSite);
            // The integer result of QueryInterface is returned unchanged, including its failure
            // code when the site lacks riid.
            return (HRESULT)hr;
        }

        #endregion IObjectWithSite

        #endregion Methods
    }
}
