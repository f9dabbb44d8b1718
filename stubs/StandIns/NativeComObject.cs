// A COM object in unmanaged memory for the stand-ins that hand out the library's COM interfaces
// (propsys's property descriptions and stores): those interfaces are internal to the library, so a
// stand-in gives a native interface pointer, each vtable slot calling a delegate, that the library
// uses through its own interface declaration as it would use Windows's object.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace StandIns
{
    internal sealed class NativeComObject
    {
        public const int S_OK = 0;
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_POINTER = unchecked((int)0x80004003);
        public const int E_INVALIDARG = unchecked((int)0x80070057);

        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-c000-000000000046");
        private static readonly Dictionary<IntPtr, NativeComObject> _objects = new Dictionary<IntPtr, NativeComObject>();

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate int Method(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate int Method1(IntPtr self, IntPtr a);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate int Method2(IntPtr self, IntPtr a, IntPtr b);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate int Method3(IntPtr self, IntPtr a, IntPtr b, IntPtr c);

        private static readonly Method2 QueryInterface = (self, riid, ppv) =>
        {
            if (ppv == IntPtr.Zero)
                return E_POINTER;

            var iid = Marshal.PtrToStructure<Guid>(riid);
            var obj = Of(self);
            var p = iid == IID_IUnknown ? obj._pointers[0] : obj._iids.IndexOf(iid) is int i && i >= 0 ? obj._pointers[i] : IntPtr.Zero;
            Marshal.WriteIntPtr(ppv, p);
            return p == IntPtr.Zero ? E_NOINTERFACE : S_OK;
        };

        // AddRef and Release are native and count nothing: the memory of an object stays allocated (a
        // stand-in makes few), and Mono's finalizer releases the objects it wrapped even while the
        // runtime shuts down, when calling back into managed code may crash
        [DllImport("ole32")]
        private static extern IntPtr StandInNoRef();

        private static readonly IntPtr NoRef = StandInNoRef();

        private readonly List<Guid> _iids = new List<Guid>();
        private readonly List<IntPtr> _pointers = new List<IntPtr>();
        private readonly List<Delegate> _methods = new List<Delegate>(); // the vtables point to them

        public NativeComObject(object state)
        {
            State = state;
        }

        /// <summary>What the methods work on.</summary>
        public object State { get; }

        /// <summary>Gets the state of the object that an interface pointer belongs to.</summary>
        public static T StateOf<T>(IntPtr self) => (T)Of(self).State;

        /// <summary>Adds an interface: its methods after IUnknown's, in vtable order.</summary>
        public NativeComObject Add(Guid iid, params Delegate[] methods)
        {
            var vtable = Marshal.AllocHGlobal((3 + methods.Length) * IntPtr.Size);
            Marshal.WriteIntPtr(vtable, 0, Marshal.GetFunctionPointerForDelegate(QueryInterface));
            Marshal.WriteIntPtr(vtable, IntPtr.Size, NoRef);
            Marshal.WriteIntPtr(vtable, 2 * IntPtr.Size, NoRef);
            for (int i = 0; i < methods.Length; i++)
            {
                Marshal.WriteIntPtr(vtable, (3 + i) * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(methods[i]));
            }
            _methods.AddRange(methods);

            var pointer = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(pointer, vtable);
            _iids.Add(iid);
            _pointers.Add(pointer);
            lock (_objects)
            {
                _objects.Add(pointer, this);
            }
            return this;
        }

        /// <summary>
        /// Writes the pointer of the interface <paramref name="riid"/> (a REFIID) at <paramref name="ppv"/>,
        /// handing the caller the reference the object was made with.
        /// </summary>
        public int Give(IntPtr riid, IntPtr ppv)
        {
            return QueryInterface(_pointers[0], riid, ppv);
        }

        /// <summary>Reads an int argument that came in an integer register.</summary>
        public static int Int(IntPtr value) => unchecked((int)(long)value);

        /// <summary>Writes a string as the COM task allocator's, the callee's way of returning one.</summary>
        public static int GiveString(string value, IntPtr ppsz)
        {
            Marshal.WriteIntPtr(ppsz, Marshal.StringToCoTaskMemUni(value));
            return S_OK;
        }

        private static NativeComObject Of(IntPtr self)
        {
            lock (_objects)
            {
                return _objects[self];
            }
        }
    }
}
