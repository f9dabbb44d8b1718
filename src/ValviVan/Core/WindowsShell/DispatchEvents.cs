/*
 * Implements a late-bound COM event sink. The constructor finds the container's connection point
 * for a given dispinterface and advises this object. The source then calls IDispatch.Invoke, which
 * converts the native arguments into a DispatchEventArgs and passes it to the overridable OnEvent;
 * handlers may set Result, which Invoke writes back to the caller. ICustomQueryInterface makes the
 * object answer for IDispatch and for the event interface id. Dispose or the finalizer unadvises
 * with the saved cookie and releases the connection point.
 */
using ShellN;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;
using System.Threading;

namespace ValviVan.Core.WindowsShell
{
    public class DispatchEventArgs : EventArgs
    {
        public DispatchEventArgs(Int32 dispId, params Object[] arguments)
        {
            DispId = dispId;
            // Arguments is never null after construction, because a null array becomes an empty
            // one.
            Arguments = arguments ?? Array.Empty<Object>();
        }

        public Int32 DispId { get; }
        public Object[] Arguments { get; }
        public Object Result { get; set; }

        public override String ToString()
        {
            String res = DispId.ToString();

            if (Arguments != null && Arguments.Length > 0)
            {
                res += ' ' + String.Join(" | ", Arguments);
            }

            return res;
        }
    }

    public class DispatchEvents : IDisposable, IDispatch, ICustomQueryInterface
    {
        /// <summary>
        /// Queries for this id are answered with Failed, so the runtime returns no interface
        /// instead of applying its default handling.
        /// </summary>
        static private Guid IID_IManagedObject = new Guid("{C3FCC19E-A970-11D2-8B5A-00A0C9B7C9C4}");

        private Boolean _disposedValue;
        private IConnectionPoint _connection;
        /// <summary>
        /// Cookie returned by Advise; Unadvise needs it to remove this sink.
        /// </summary>
        private Int32 _cookie;
        private Guid _iid;

        public event EventHandler<DispatchEventArgs> Event;

        public DispatchEvents(Guid interfaceId, Object container)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }
            if (!(container is IConnectionPointContainer connectionPointContainer))
            {
                throw new ArgumentException(null, nameof(container));
            }
            _iid = interfaceId;
            // _iid is kept in a field because FindConnectionPoint takes the id by ref.
            connectionPointContainer.FindConnectionPoint(ref _iid, out _connection);
            if (_connection != null)
            {
                _connection.Advise(this, out _cookie);
            }
        }

        public Guid InterfaceId { get { return _iid; } }

        protected virtual void OnEvent(Object sender, DispatchEventArgs e)
        {
            Event?.Invoke(this, e);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!_disposedValue)
            {
                // Exchange clears the field atomically, so only one caller can obtain the
                // connection and unadvise it.
                IConnectionPoint connection = Interlocked.Exchange(ref _connection, null);
                if (connection != null)
                {
                    connection.Unadvise(_cookie);
                    _cookie = 0;
                    Marshal.ReleaseComObject(connection);
                }
                _disposedValue = true;
            }
        }

        ~DispatchEvents()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        CustomQueryInterfaceResult ICustomQueryInterface.GetInterface(ref Guid iid, out IntPtr ppv)
        {
            // Queries for IDispatch and for the event interface id both get the IDispatch wrapper.
            // Ignore mode keeps that lookup from calling back into this method.
            if (iid == typeof(IDispatch).GUID
                || iid == _iid)
            {
                ppv = Marshal.GetComInterfaceForObject(this, typeof(IDispatch), CustomQueryInterfaceMode.Ignore);
                return CustomQueryInterfaceResult.Handled;
            }
            ppv = IntPtr.Zero;
            if (iid == IID_IManagedObject)
            {
                return CustomQueryInterfaceResult.Failed;
            }
            return CustomQueryInterfaceResult.NotHandled;
        }

        HRESULT IDispatch.Invoke(
            Int32 dispIdMember,
            Guid riid,
            Int32 lcid,
            System.Runtime.InteropServices.ComTypes.INVOKEKIND wFlags,
            ref System.Runtime.InteropServices.ComTypes.DISPPARAMS pDispParams,
            IntPtr pvarResult,
            IntPtr pExcepInfo,
            IntPtr puArgErr)
        {
            // By COM convention rgvarg holds the arguments in reverse order, so Arguments[0] is
            // the event's last parameter.
            Object[] arguments = (pDispParams.cArgs > 0) ? Marshal.GetObjectsForNativeVariants((IntPtr)pDispParams.rgvarg, pDispParams.cArgs) : null;
            DispatchEventArgs ea = new DispatchEventArgs(dispIdMember, arguments);
            OnEvent(this, ea);
            Object result = ea.Result;
            // The caller passes no result pointer when it expects no return value. A null Result
            // is written as an empty variant.
            if (pvarResult != IntPtr.Zero)
            {
                Marshal.GetNativeVariantForObject(result, pvarResult);
            }

            // S_OK is returned for every dispid, whether or not a handler handled it.
            return HRESULT.S_OK;
        }

        HRESULT IDispatch.GetIDsOfNames(
            Guid riid,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 1)]
            String[] names,
            Int32 cNames,
            Int32 lcid,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 1)]
            Int32[] rgDispId)
        {
            // Events arrive through Invoke with numeric dispids, and name lookup is not supported.
            return HRESULT.E_NOTIMPL;
        }

        HRESULT IDispatch.GetTypeInfo(
            Int32 iTInfo,
            Int32 lcid,
            out ITypeInfo ppTInfo)
        {
            ppTInfo = null;

            return HRESULT.E_NOTIMPL;
        }

        HRESULT IDispatch.GetTypeInfoCount(
            out Int32 pctinfo)
        {
            pctinfo = 0;
            return HRESULT.S_OK;
        }
    }
}
