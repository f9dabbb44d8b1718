// Calls a COM method of a native interface pointer by its vtable slot, every argument an integer or
// a pointer, as a Windows caller would. Marshal.GetDelegateForFunctionPointer can't serve: on Mono it
// gives back the original delegate for a pointer made from one (a NativeComObject's methods).
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace StandIns
{
    public static class NativeCall
    {
        private static readonly Dictionary<int, DynamicMethod> _callers = new Dictionary<int, DynamicMethod>();

        /// <summary>Calls slot <paramref name="slot"/> of the interface <paramref name="self"/> with the arguments after it; gives the HRESULT.</summary>
        public static int Method(IntPtr self, int slot, params IntPtr[] args)
        {
            var fn = Marshal.ReadIntPtr(Marshal.ReadIntPtr(self), slot * IntPtr.Size);
            var all = new object[args.Length + 2];
            all[0] = self;
            Array.Copy(args, 0, all, 1, args.Length);
            all[all.Length - 1] = fn;
            return (int)Caller(args.Length + 1).Invoke(null, all);
        }

        private static DynamicMethod Caller(int count)
        {
            lock (_callers)
            {
                if (_callers.TryGetValue(count, out var caller))
                    return caller;

                var types = new Type[count];
                for (int i = 0; i < count; i++)
                {
                    types[i] = typeof(IntPtr);
                }
                var parameters = new Type[count + 1];
                Array.Copy(types, parameters, count);
                parameters[count] = typeof(IntPtr); // the function
                caller = new DynamicMethod("NativeCall" + count, typeof(int), parameters, typeof(NativeCall).Module);
                var il = caller.GetILGenerator();
                for (short i = 0; i <= count; i++)
                {
                    il.Emit(OpCodes.Ldarg, i);
                }
                il.EmitCalli(OpCodes.Calli, CallingConvention.Winapi, typeof(int), types);
                il.Emit(OpCodes.Ret);
                _callers.Add(count, caller);
                return caller;
            }
        }
    }
}
