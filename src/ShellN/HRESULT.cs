using System;
using System.ComponentModel;
using ValviVan.Core.Utilities;

namespace ShellN
{
    /// <summary>
    /// A COM HRESULT. It has the layout of the native 32-bit value, so it serves as the return type
    /// of PreserveSig methods and DllImports, and converts implicitly to int.
    /// </summary>
    internal struct HRESULT : IEquatable<HRESULT>
    {
        public static readonly HRESULT S_OK = new HRESULT(ShellUtilities.S_OK);
        public static readonly HRESULT E_NOTIMPL = new HRESULT(ShellUtilities.E_NOTIMPL);
        public static readonly HRESULT E_NOINTERFACE = new HRESULT(ShellUtilities.E_NOINTERFACE);
        public static readonly HRESULT E_FAIL = new HRESULT(ShellUtilities.E_FAIL);
        public static readonly HRESULT E_INVALIDARG = new HRESULT(ShellUtilities.E_INVALIDARG);
        public static readonly HRESULT ERROR_CANCELLED = new HRESULT(ShellUtilities.E_CANCELLED);
        public static readonly HRESULT CLIPBRD_E_BAD_DATA = new HRESULT(unchecked((int)0x800401D3));

        public HRESULT(int value)
        {
            Value = value;
        }

        public int Value { get; }

        /// <summary>True for S_OK only.</summary>
        public bool IsOk => Value == ShellUtilities.S_OK;

        /// <summary>True for S_FALSE only.</summary>
        public bool IsFalse => Value == ShellUtilities.S_FALSE;

        /// <summary>True for any success code (the severity bit is clear), S_FALSE included.</summary>
        public bool IsSuccess => Value >= 0;

        /// <summary>True for any failure code (the severity bit is set).</summary>
        public bool IsError => Value < 0;

        /// <summary>
        /// Throws a <see cref="Win32Exception"/> carrying this value when it is a failure code and
        /// <paramref name="throwOnError"/> is true; otherwise returns the value.
        /// </summary>
        public int ThrowOnError(bool throwOnError = true)
        {
            if (throwOnError && IsError)
                throw new Win32Exception(Value);

            return Value;
        }

        public static implicit operator int(HRESULT hr) => hr.Value;
        public static explicit operator HRESULT(int value) => new HRESULT(value);
        public static explicit operator HRESULT(uint value) => new HRESULT(unchecked((int)value));

        public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;
        public static bool operator !=(HRESULT left, HRESULT right) => left.Value != right.Value;

        public bool Equals(HRESULT other) => Value == other.Value;
        public override bool Equals(object obj) => obj is HRESULT hr && Equals(hr);
        public override int GetHashCode() => Value;
        public override string ToString() => "0x" + Value.ToString("X8");
    }
}
