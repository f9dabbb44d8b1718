// Stands in for crypt32's data protection (DPAPI: CryptProtectData, CryptUnprotectData) and for the
// kernel32 exports that the library's SecureString helpers call beside it (RtlZeroMemory,
// CompareStringOrdinal). Data is protected with AES-256-CBC and an HMAC-SHA256 under a master key of
// the current user (a random key kept in a file of the user's application data folder) or, with
// CRYPTPROTECT_LOCAL_MACHINE, of the machine (kept in the temporary folder); the blob says which key
// it was made with, so unprotecting finds it whatever flags are given, as on Windows. Optional
// entropy is mixed into the keys. The output blob is allocated with LocalAlloc's stand-in
// (Marshal.AllocHGlobal), which the caller frees with LocalFree (Marshal.FreeHGlobal).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace StandIns
{
    [StandInFor("crypt32")]
    internal static class Crypt32DataProtection
    {
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_INVALID_DATA = 13;
        private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;
        private const int NTE_BAD_DATA = unchecked((int)0x80090005);
        private static readonly byte[] Magic = { (byte)'D', (byte)'P', (byte)'S', (byte)'I' }; // then the scope byte, IV, cipher text, MAC

        private static byte[] MasterKey(bool machine)
        {
            var folder = machine ? Path.GetTempPath() : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            var path = Path.Combine(folder, machine ? "StandIns.dpapi-machine.key" : "StandIns.dpapi-user.key");
            lock (Magic)
            {
                Directory.CreateDirectory(folder); // a new home has no application data folder yet
                if (File.Exists(path))
                    return File.ReadAllBytes(path);

                var key = new byte[32];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(key);
                }
                File.WriteAllBytes(path, key);
                return key;
            }
        }

        private static byte[] Key(bool machine, byte[] entropy, string purpose)
        {
            using (var hmac = new HMACSHA256(MasterKey(machine)))
            {
                return hmac.ComputeHash(System.Text.Encoding.ASCII.GetBytes(purpose).Concat(entropy).ToArray());
            }
        }

        private static byte[] Read(IntPtr blob)
        {
            if (blob == IntPtr.Zero)
                return new byte[0];

            var bytes = new byte[Marshal.ReadInt32(blob)];
            var data = Marshal.ReadIntPtr(blob, IntPtr.Size); // DATA_BLOB { DWORD cbData; BYTE *pbData; }
            if (bytes.Length > 0)
            {
                Marshal.Copy(data, bytes, 0, bytes.Length);
            }
            return bytes;
        }

        private static void Write(IntPtr blob, byte[] bytes)
        {
            var data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            Marshal.Copy(bytes, 0, data, bytes.Length);
            Marshal.WriteInt32(blob, bytes.Length);
            Marshal.WriteIntPtr(blob, IntPtr.Size, data);
        }

        private static bool Fail(int error)
        {
            StandIn.SetLastError(error);
            return false;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate bool CryptDataFn(IntPtr dataIn, string dataDescription, IntPtr optionalEntropy, IntPtr reserved, IntPtr promptStruct, int flags, IntPtr dataOut);

        private static readonly CryptDataFn CryptProtectData = (dataIn, description, entropy, reserved, prompt, flags, dataOut) =>
        {
            if (dataIn == IntPtr.Zero || dataOut == IntPtr.Zero)
                return Fail(ERROR_INVALID_PARAMETER);

            var machine = (flags & CRYPTPROTECT_LOCAL_MACHINE) != 0;
            var optionalEntropy = Read(entropy);
            using (var aes = Aes.Create())
            {
                aes.Key = Key(machine, optionalEntropy, "encryption");
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Read(dataIn);
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                var body = Magic.Concat(new[] { (byte)(machine ? 1 : 0) }).Concat(aes.IV).Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(Key(machine, optionalEntropy, "authentication")))
                {
                    Write(dataOut, body.Concat(hmac.ComputeHash(body)).ToArray());
                }
            }
            return true;
        };

        private static readonly CryptDataFn CryptUnprotectData = (dataIn, description, entropy, reserved, prompt, flags, dataOut) =>
        {
            if (dataIn == IntPtr.Zero || dataOut == IntPtr.Zero)
                return Fail(ERROR_INVALID_PARAMETER);

            var blob = Read(dataIn);
            const int header = 5, iv = 16, mac = 32;
            if (blob.Length < header + iv + 16 + mac || !blob.Take(Magic.Length).SequenceEqual(Magic) || blob[Magic.Length] > 1)
                return Fail(ERROR_INVALID_DATA);

            var machine = blob[Magic.Length] == 1;
            var optionalEntropy = Read(entropy);
            var body = blob.Take(blob.Length - mac).ToArray();
            using (var hmac = new HMACSHA256(Key(machine, optionalEntropy, "authentication")))
            {
                if (!hmac.ComputeHash(body).SequenceEqual(blob.Skip(body.Length)))
                    return Fail(NTE_BAD_DATA);
            }

            using (var aes = Aes.Create())
            {
                aes.Key = Key(machine, optionalEntropy, "encryption");
                aes.IV = body.Skip(header).Take(iv).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    Write(dataOut, decryptor.TransformFinalBlock(body, header + iv, body.Length - header - iv));
                }
            }
            return true;
        };
    }

    [StandInFor("kernel32")]
    internal static class Kernel32Strings
    {
        private const int CSTR_LESS_THAN = 1, CSTR_EQUAL = 2, CSTR_GREATER_THAN = 3;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void RtlZeroMemoryFn(IntPtr destination, IntPtr length);

        private static readonly RtlZeroMemoryFn RtlZeroMemory = (destination, length) =>
        {
            for (long i = 0; i < length.ToInt64(); i++)
            {
                Marshal.WriteByte(destination, (int)i, 0);
            }
        };

        // A count of -1 means the string ends at its null character; ignoring case compares the upper-case forms.
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int CompareStringOrdinalFn(IntPtr string1, int count1, IntPtr string2, int count2, bool ignoreCase);

        private static readonly CompareStringOrdinalFn CompareStringOrdinal = (string1, count1, string2, count2, ignoreCase) =>
        {
            string Text(IntPtr text, int count) => count < 0 ? Marshal.PtrToStringUni(text) : Marshal.PtrToStringUni(text, count);
            string a = Text(string1, count1), b = Text(string2, count2);
            if (ignoreCase)
            {
                a = a.ToUpperInvariant();
                b = b.ToUpperInvariant();
            }
            var result = string.CompareOrdinal(a, b);
            return result < 0 ? CSTR_LESS_THAN : result > 0 ? CSTR_GREATER_THAN : CSTR_EQUAL;
        };
    }
}
