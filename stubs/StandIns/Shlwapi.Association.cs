// Stands in for shlwapi's AssocGetPerceivedType: how a person perceives a file type, found from its
// extension as Windows finds it in the file associations (HKEY_CLASSES_ROOT\.ext: the "PerceivedType"
// value, else the "Content Type" value), here in the registry (per user first, then the machine, as
// HKEY_CLASSES_ROOT merges them, then Mono's own classes root), and where the registry has no content
// type, in this machine's MIME type table (/etc/mime.types). A content type gives the perceived type of
// its media type (text/, image/, audio/, video/). The type name goes to *ppszType (CoTaskMem) when asked.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace StandIns
{
    [StandInFor("shlwapi")]
    internal static class ShlwapiAssociation
    {
        private const int S_OK = 0;
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int HRESULT_ERROR_NO_ASSOCIATION = unchecked((int)0x80070483);
        // PERCEIVED
        private const int PERCEIVED_TYPE_CUSTOM = -3, PERCEIVED_TYPE_UNSPECIFIED = -2;
        // PERCEIVEDFLAG
        private const int PERCEIVEDFLAG_UNDEFINED = 0, PERCEIVEDFLAG_SOFTCODED = 1;
        private const string MimeTypes = "/etc/mime.types";

        // PERCEIVED values from PERCEIVED_TYPE_UNKNOWN (0), by their names in the registry
        private static readonly string[] _names = { "unknown", "text", "image", "audio", "video", "compressed", "document", "system", "application", "gamemedia", "contacts" };

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int AssocGetPerceivedTypeFn([MarshalAs(UnmanagedType.LPWStr)] string pszExt, out int ptype, out int pflag, IntPtr ppszType);

        private static readonly AssocGetPerceivedTypeFn AssocGetPerceivedType = (string extension, out int type, out int flags, IntPtr typeName) =>
        {
            type = PERCEIVED_TYPE_UNSPECIFIED;
            flags = PERCEIVEDFLAG_UNDEFINED;
            if (typeName != IntPtr.Zero)
            {
                Marshal.WriteIntPtr(typeName, IntPtr.Zero);
            }

            if (string.IsNullOrEmpty(extension) || extension[0] != '.')
                return E_INVALIDARG;

            var name = ClassValue(extension, "PerceivedType") as string;
            if (string.IsNullOrEmpty(name))
            {
                var contentType = ClassValue(extension, "Content Type") as string ?? MimeType(extension);
                var slash = contentType?.IndexOf('/') ?? -1;
                // text, image, audio, video
                name = slash > 0 && Array.IndexOf(_names, contentType.Substring(0, slash), 1, 4) > 0 ? contentType.Substring(0, slash) : null;
            }
            if (name == null)
                return HRESULT_ERROR_NO_ASSOCIATION;

            var index = Array.FindIndex(_names, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            type = index >= 0 ? index : PERCEIVED_TYPE_CUSTOM;
            flags = PERCEIVEDFLAG_SOFTCODED;
            if (typeName != IntPtr.Zero)
            {
                Marshal.WriteIntPtr(typeName, Marshal.StringToCoTaskMemUni(index >= 0 ? _names[index] : name));
            }
            return S_OK;
        };

        // a value of HKEY_CLASSES_ROOT\EXTENSION
        private static object ClassValue(string extension, string name)
        {
            foreach (var (root, path) in new[] { (Registry.CurrentUser, @"Software\Classes\"), (Registry.LocalMachine, @"Software\Classes\"), (Registry.ClassesRoot, "") })
            {
                using (var key = root.OpenSubKey(path + extension))
                {
                    var value = key?.GetValue(name);
                    if (value != null)
                        return value;
                }
            }
            return null;
        }

        // the MIME type this machine gives the extension: lines "type/subtype ext1 ext2 ..."
        private static string MimeType(string extension)
        {
            if (!File.Exists(MimeTypes))
                return null;

            foreach (var line in File.ReadLines(MimeTypes))
            {
                var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 2 || fields[0].StartsWith("#", StringComparison.Ordinal))
                    continue;

                for (var i = 1; i < fields.Length; i++)
                {
                    if (fields[i].Equals(extension.Substring(1), StringComparison.OrdinalIgnoreCase))
                        return fields[0];
                }
            }
            return null;
        }
    }
}
