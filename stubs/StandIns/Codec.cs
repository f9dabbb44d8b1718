// The text forms of the proxy stand-in's transport (see ProxyTransport.cs), shared with the Explorer
// stand-in (stubs/Explorer links this file): strings percent-encoded, pidls as hex, PROPERTYKEYs as
// "{fmtid} pid", PROPVARIANTs and values as type:value, stores as comma-separated key=type:value lists.
// The native half (pidls, PROPVARIANTs in unmanaged memory) is used by the proxy stand-in only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIns
{
    internal static class Codec
    {
        public const string Null = "-";

        // -------- strings: null is "-", empty is "", else UTF-8 with space, %, comma, =, " and non-printables as %XX
        public static string Str(string value)
        {
            if (value == null)
                return Null;

            if (value.Length == 0)
                return "\"\"";

            if (value == Null)
                return "%2D";

            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(value))
            {
                if (b > 32 && b < 127 && b != '%' && b != ',' && b != '=' && b != '"')
                {
                    sb.Append((char)b);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }

        public static string Unstr(string token)
        {
            if (token == Null)
                return null;

            if (token == "\"\"")
                return string.Empty;

            var bytes = new List<byte>();
            for (var i = 0; i < token.Length; i++)
            {
                if (token[i] == '%' && i + 2 < token.Length)
                {
                    bytes.Add(byte.Parse(token.Substring(i + 1, 2), NumberStyles.HexNumber));
                    i += 2;
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(token[i].ToString()));
                }
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        // -------- integers and HRESULTs
        public static string Hr(int hr) => "0x" + hr.ToString("X8");

        public static long Int(string token) => token.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.Parse(token.Substring(2), NumberStyles.HexNumber)
            : long.Parse(token, CultureInfo.InvariantCulture);

        public static string Hex(byte[] bytes) => bytes == null ? Null : bytes.Length == 0 ? "\"\"" : string.Concat(bytes.Select(b => b.ToString("x2")));

        public static byte[] Unhex(string token)
        {
            if (token == Null)
                return null;

            if (token == "\"\"")
                return new byte[0];

            var bytes = new byte[token.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(token.Substring(2 * i, 2), NumberStyles.HexNumber);
            }
            return bytes;
        }

        // -------- values (of stores and PROPVARIANTs): type:value
        public static string Value(object value)
        {
            switch (value)
            {
                case null: return "null:";
                case string s: return "str:" + Str(s);
                case bool b: return "bool:" + (b ? "1" : "0");
                case int i: return "i4:" + i.ToString(CultureInfo.InvariantCulture);
                case uint u: return "ui4:" + u.ToString(CultureInfo.InvariantCulture);
                case long l: return "i8:" + l.ToString(CultureInfo.InvariantCulture);
                case ulong ul: return "ui8:" + ul.ToString(CultureInfo.InvariantCulture);
                case short sh: return "i2:" + sh.ToString(CultureInfo.InvariantCulture);
                case ushort us: return "ui2:" + us.ToString(CultureInfo.InvariantCulture);
                case byte by: return "ui1:" + by.ToString(CultureInfo.InvariantCulture);
                case sbyte sb: return "i1:" + sb.ToString(CultureInfo.InvariantCulture);
                case double d: return "r8:" + d.ToString("R", CultureInfo.InvariantCulture);
                case float f: return "r4:" + f.ToString("R", CultureInfo.InvariantCulture);
                case DateTime date: return "date:" + date.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                case Guid guid: return "clsid:" + guid.ToString("B");
                case byte[] bytes: return "blob:" + Hex(bytes);
                case string[] strings: return "strs:" + string.Join(",", strings.Select(Str));
                case IEnumerable<KeyValuePair<string, object>> dictionary: return "dict:" + Str(Dictionary(dictionary));
                case Array array: return "arr:" + Str(string.Join(",", array.Cast<object>().Select(Value)));
                default: return "str:" + Str(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        public static object Unvalue(string token)
        {
            var colon = token.IndexOf(':');
            if (colon < 0)
                throw new FormatException("A value is written type:value, not '" + token + "'.");

            var type = token.Substring(0, colon);
            var text = token.Substring(colon + 1);
            switch (type)
            {
                case "empty":
                case "null": return null;
                case "str":
                case "bstr": return Unstr(text);
                case "bool": return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                case "i4": return (int)Int(text);
                case "ui4": return (uint)Int(text);
                case "i8": return Int(text);
                case "ui8": return ulong.Parse(text, CultureInfo.InvariantCulture);
                case "i2": return (short)Int(text);
                case "ui2": return (ushort)Int(text);
                case "ui1": return (byte)Int(text);
                case "i1": return (sbyte)Int(text);
                case "r8": return double.Parse(text, CultureInfo.InvariantCulture);
                case "r4": return float.Parse(text, CultureInfo.InvariantCulture);
                case "date": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "clsid": return Guid.Parse(text);
                case "blob": return Unhex(text);
                case "strs": return text.Length == 0 ? new string[0] : text.Split(',').Select(Unstr).ToArray();
                case "dict": return Undictionary(Unstr(text));
                case "arr":
                    var list = Unstr(text);
                    return list.Length == 0 ? new object[0] : list.Split(',').Select(Unvalue).ToArray();
                default: throw new FormatException("Unknown value type '" + type + "'.");
            }
        }

        // -------- stores: "-" for none, "" for an empty one, else key=type:value,...
        public static string Dictionary(IEnumerable<KeyValuePair<string, object>> dictionary)
        {
            if (dictionary == null)
                return Null;

            var text = string.Join(",", dictionary.Select(kv => Str(kv.Key) + "=" + Value(kv.Value)));
            return text.Length == 0 ? "\"\"" : text;
        }

        public static List<KeyValuePair<string, object>> Undictionary(string token)
        {
            if (token == Null)
                return null;

            var list = new List<KeyValuePair<string, object>>();
            if (token == "\"\"" || token.Length == 0)
                return list;

            foreach (var entry in token.Split(','))
            {
                var equal = entry.IndexOf('=');
                if (equal < 0)
                    throw new FormatException("A store entry is written key=type:value, not '" + entry + "'.");

                list.Add(new KeyValuePair<string, object>(Unstr(entry.Substring(0, equal)), Unvalue(entry.Substring(equal + 1))));
            }
            return list;
        }

        // -------- PROPERTYKEY: two tokens, "{fmtid} pid"
        public static string Key(Guid formatId, int id) => formatId.ToString("B") + " " + id.ToString(CultureInfo.InvariantCulture);

        // -------- native pidls: the ITEMIDLIST's bytes up to and with its terminator
        public static string Pidl(IntPtr pidl) => Hex(PidlBytes(pidl));

        public static byte[] PidlBytes(IntPtr pidl)
        {
            if (pidl == IntPtr.Zero)
                return null;

            var size = 0;
            while (true)
            {
                int cb = (ushort)Marshal.ReadInt16(pidl, size);
                if (cb == 0)
                    break;

                size += cb;
            }
            var bytes = new byte[size + 2];
            Marshal.Copy(pidl, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>A pidl from the task allocator (free with Marshal.FreeCoTaskMem), zero for "-".</summary>
        public static IntPtr AllocPidl(string token)
        {
            var bytes = Unhex(token);
            if (bytes == null)
                return IntPtr.Zero;

            if (bytes.Length < 2 || bytes[bytes.Length - 1] != 0 || bytes[bytes.Length - 2] != 0)
                throw new FormatException("A pidl ends with its two-byte terminator.");

            var pidl = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, pidl, bytes.Length);
            return pidl;
        }
    }
}
