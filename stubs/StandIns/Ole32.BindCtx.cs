// Stands in for ole32's CreateBindCtx: a bind context (IBindCtx) holding bind options and named
// object parameters, which the shell stand-ins read (file system bind data, the STGM mode of a
// stream). A managed object: the interface is the framework's public IBindCtx.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using BIND_OPTS = System.Runtime.InteropServices.ComTypes.BIND_OPTS;

namespace StandIns
{
    [StandInFor("ole32")]
    internal static class Ole32BindCtx
    {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int CreateBindCtxFn(int reserved, IntPtr ppbc);

        private static readonly CreateBindCtxFn CreateBindCtx = (reserved, ppbc) =>
        {
            Marshal.WriteIntPtr(ppbc, Marshal.GetComInterfaceForObject(new BindContext(), typeof(IBindCtx)));
            return NativeComObject.S_OK;
        };

        private sealed class BindContext : IBindCtx
        {
            private const int E_INVALIDARG = unchecked((int)0x80070057);
            private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();
            private readonly List<object> _bound = new List<object>();
            private BIND_OPTS _options = new BIND_OPTS { cbStruct = Marshal.SizeOf<BIND_OPTS>(), grfMode = 2 }; // STGM_READWRITE, as Windows's default

            public void RegisterObjectBound(object punk) => _bound.Add(punk);

            public void RevokeObjectBound(object punk) => _bound.Remove(punk);

            public void ReleaseBoundObjects() => _bound.Clear();

            public void SetBindOptions(ref BIND_OPTS pbindopts)
            {
                if (pbindopts.cbStruct < Marshal.SizeOf<BIND_OPTS>())
                    throw new ArgumentException(null, nameof(pbindopts));

                _options = pbindopts;
            }

            public void GetBindOptions(ref BIND_OPTS pbindopts)
            {
                var size = pbindopts.cbStruct;
                pbindopts = _options;
                pbindopts.cbStruct = size;
            }

            public void GetRunningObjectTable(out IRunningObjectTable pprot) => throw new NotImplementedException();

            public void RegisterObjectParam(string pszKey, object punk) => _parameters[pszKey] = punk;

            // a missing key fails with E_FAIL, as on Windows, and leaves null
            public void GetObjectParam(string pszKey, out object ppunk)
            {
                if (!_parameters.TryGetValue(pszKey, out ppunk))
                {
                    ppunk = null;
                }
            }

            public void EnumObjectParam(out IEnumString ppenum) => throw new NotImplementedException();

            public int RevokeObjectParam(string pszKey) => _parameters.Remove(pszKey) ? 0 : 1; // S_FALSE when not there
        }
    }
}
