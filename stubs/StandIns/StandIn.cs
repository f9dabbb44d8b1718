// Installs the managed implementations of the Windows DLL exports that the native stand-ins of
// stubs/native (lib<dll>.so, standing in for kernel32, shell32, ole32...) forward to.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace StandIns
{
    /// <summary>
    /// Marks a class whose static delegate fields implement exports of a Windows DLL, each under the field's name.
    /// A field's delegate type must marshal as the library's [DllImport] of that export does (CharSet, MarshalAs).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StandInForAttribute : Attribute
    {
        public StandInForAttribute(string dll)
        {
            Dll = dll;
        }

        public string Dll { get; }
    }

    public static class StandIn
    {
        private static readonly List<Delegate> _implementations = new List<Delegate>(); // native code holds pointers to them
        private static readonly Dictionary<string, Func<string, IntPtr, int>> _setters = new Dictionary<string, Func<string, IntPtr, int>>();
        private static ModuleBuilder _module;

        /// <summary>Installs every export implemented by a [StandInFor] class of this assembly.</summary>
        public static void InstallAll()
        {
            foreach (var type in typeof(StandIn).Assembly.GetTypes())
            {
                var standIn = type.GetCustomAttribute<StandInForAttribute>();
                if (standIn == null)
                    continue;

                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        Set(standIn.Dll, field.Name, (Delegate)field.GetValue(null));
                    }
                }
            }
        }

        /// <summary>Makes the export <paramref name="name"/> of lib<paramref name="dll"/>.so call <paramref name="implementation"/>.</summary>
        public static void Set(string dll, string name, Delegate implementation)
        {
            lock (_implementations)
            {
                if (Setter(dll)(name, Marshal.GetFunctionPointerForDelegate(implementation)) == 0)
                    throw new ArgumentException("The stand-in of " + dll + " has no export " + name + ": add \"" + dll + " " + name + "\" to stubs/native/exports.txt.", nameof(name));

                _implementations.Add(implementation);
            }
        }

        /// <summary>
        /// Sets the error that the caller reads with Marshal.GetLastWin32Error after an export declared with SetLastError = true:
        /// Mono takes it from errno when the export returns, so call this last.
        /// </summary>
        public static void SetLastError(int error) => Marshal.WriteInt32(__errno_location(), error);

        [DllImport("libc")]
        private static extern IntPtr __errno_location();

        // each lib<dll>.so has its own StandInSet, so one P/Invoke is emitted per DLL, resolved by Mono as the library's are
        private static Func<string, IntPtr, int> Setter(string dll)
        {
            dll = dll.ToLowerInvariant();
            if (dll.EndsWith(".dll", StringComparison.Ordinal))
            {
                dll = dll.Substring(0, dll.Length - 4);
            }

            if (_setters.TryGetValue(dll, out var setter))
                return setter;

            if (_module == null)
            {
                _module = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("StandIns.Setters"), AssemblyBuilderAccess.Run).DefineDynamicModule("StandIns.Setters");
            }

            var type = _module.DefineType("StandInSet" + _setters.Count, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            type.DefinePInvokeMethod("StandInSet", dll, MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.PinvokeImpl, CallingConventions.Standard,
                typeof(int), new[] { typeof(string), typeof(IntPtr) }, CallingConvention.Cdecl, CharSet.Ansi);
            setter = (Func<string, IntPtr, int>)type.CreateType().GetMethod("StandInSet").CreateDelegate(typeof(Func<string, IntPtr, int>));
            _setters.Add(dll, setter);
            return setter;
        }
    }
}
