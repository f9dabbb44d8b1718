// Stands in for rpcrt4's RpcImpersonateClient and RpcRevertToSelfEx. The proxy stand-in's calls come from
// clients of this same user (loopback connections), so impersonating one changes no identity: a binding
// handle the proxy stand-in gave (IPC_CALL_INFO.Handle) is accepted, any other is RPC_S_INVALID_BINDING.
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("rpcrt4")]
    internal static class Rpcrt4Impersonation
    {
        private const int RPC_S_INVALID_BINDING = 1702;
        private const int RPC_S_NO_CONTEXT_AVAILABLE = 1764;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int BindingFn(IntPtr binding);

        private static readonly BindingFn RpcImpersonateClient = binding =>
            binding == IntPtr.Zero ? RPC_S_NO_CONTEXT_AVAILABLE : ProxyTransport.IsBinding(binding) ? 0 : RPC_S_INVALID_BINDING;

        private static readonly BindingFn RpcRevertToSelfEx = binding =>
            binding == IntPtr.Zero ? RPC_S_NO_CONTEXT_AVAILABLE : ProxyTransport.IsBinding(binding) ? 0 : RPC_S_INVALID_BINDING;
    }
}
