/*
 * Lets C# dynamic code get, set and call members of a COM object through reflection's
 * InvokeMember, which reaches a COM object late-bound through IDispatch. The three DynamicObject
 * overrides all pass through the private Invoke helper and always report success, so an unknown
 * member or a failing call surfaces as the exception InvokeMember throws, not as a binder error.
 */
using System;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.ComTypes
{
    /// <summary>
    /// Late-bound (IDispatch) access to a COM object through <c>dynamic</c>. COM objects returned
    /// by members come back wrapped as <see cref="DynamicComObject"/> too.
    /// </summary>
    public class DynamicComObject : DynamicObject
    {
        public DynamicComObject(object nativeObject)
        {
            NativeObject = nativeObject ?? throw new ArgumentNullException(nameof(nativeObject));
        }

        public object NativeObject { get; }

        /// <summary>
        /// Creates an instance of the COM class and asks it for IDispatch.
        /// </summary>
        public static DynamicComObject Create(Guid clsid, CLSCTX context = CLSCTX.CLSCTX_ALL, bool throwOnError = true)
        {
            // When CreateInstance gives null, for example with throwOnError false, Create returns
            // null instead of a wrapper.
            var obj = ShellUtilities.CreateInstance(clsid, ShellUtilities.IID_IDispatch, context, throwOnError);
            return obj != null ? new DynamicComObject(obj) : null;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = Invoke(binder.Name, BindingFlags.GetProperty, null);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            Invoke(binder.Name, BindingFlags.SetProperty, new[] { value });
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = Invoke(binder.Name, BindingFlags.InvokeMethod, args);
            return true;
        }

        private object Invoke(string name, BindingFlags flags, object[] args)
        {
            var result = NativeObject.GetType().InvokeMember(name, flags, null, NativeObject, args);
            // Only COM results are wrapped; null and plain values such as strings come back
            // unchanged, so a chain like app.Document.Title stays late-bound.
            return result != null && Marshal.IsComObject(result) ? new DynamicComObject(result) : result;
        }
    }
}
