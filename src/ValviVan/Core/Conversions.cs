using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace ValviVan.Core
{
    /// <summary>
    /// Conversions between values, strings and bytes.
    /// </summary>
    public static class Conversions
    {
        /// <summary>
        /// Trims the text (unless <paramref name="trim"/> is false) and returns null for null or empty.
        /// </summary>
        public static string Nullify(this string text, bool trim = true)
        {
            if (text == null)
                return null;

            if (trim)
            {
                text = text.Trim();
            }
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// Ordinal case-insensitive equality; with <paramref name="trim"/> both sides are trimmed first.
        /// </summary>
        public static bool EqualsIgnoreCase(this string thisString, string text, bool trim = true)
        {
            if (trim)
            {
                thisString = thisString?.Trim();
                text = text?.Trim();
            }
            return string.Equals(thisString, text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits the text and converts every non-empty trimmed part to <typeparamref name="T"/>; parts that don't convert are skipped.
        /// </summary>
        public static List<T> SplitToList<T>(string text, params char[] separators)
        {
            var list = new List<T>();
            if (text == null)
                return list;

            foreach (var part in text.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                var s = part.Nullify();
                if (s != null && TryChangeType(s, out T value))
                {
                    list.Add(value);
                }
            }
            return list;
        }

        /// <summary>
        /// Hexadecimal text of at most <paramref name="count"/> bytes, followed by "..." when cut.
        /// </summary>
        public static string ToHexa(byte[] bytes, int count = int.MaxValue)
        {
            if (bytes == null)
                return null;

            int max = Math.Min(Math.Max(count, 0), bytes.Length);
            var sb = new StringBuilder(max * 2 + 3);
            for (int i = 0; i < max; i++)
            {
                sb.Append(bytes[i].ToString("X2"));
            }

            if (max < bytes.Length)
            {
                sb.Append("...");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Dump of the bytes, 16 a line: offset, hexadecimal and printable characters; every line starts with <paramref name="prefix"/>.
        /// </summary>
        public static string ToHexaDump(byte[] bytes, string prefix = null)
        {
            if (bytes == null)
                return null;

            var sb = new StringBuilder();
            for (int offset = 0; offset < bytes.Length; offset += 16)
            {
                sb.Append(prefix).Append(offset.ToString("X8")).Append("  ");
                for (int i = 0; i < 16; i++)
                {
                    sb.Append(offset + i < bytes.Length ? bytes[offset + i].ToString("X2") + " " : "   ");
                }

                sb.Append(' ');
                for (int i = offset; i < offset + 16 && i < bytes.Length; i++)
                {
                    var c = (char)bytes[i];
                    sb.Append(c < 32 || c > 126 ? '.' : c);
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// The enum's text followed by its numeric value in hexadecimal.
        /// </summary>
        public static string ToFullString(this Enum value) => value == null ? null : value + " (0x" + Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString("X") + ")";

        /// <summary>
        /// A Guid made of the MD5 hash of the UTF-16 text, so equal texts give equal Guids.
        /// </summary>
        public static Guid ComputeGuidHash(this string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.Unicode.GetBytes(text)));
            }
        }

        /// <summary>
        /// Reads a structure from the bytes at <paramref name="startIndex"/>. Too few bytes throw, or give the default value.
        /// </summary>
        public static T ToStructure<T>(this byte[] bytes, int startIndex = 0, bool throwOnError = true) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            if (bytes == null || startIndex < 0 || startIndex + size > bytes.Length)
            {
                if (throwOnError)
                    throw new ArgumentException(null, nameof(bytes));

                return default;
            }

            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject() + startIndex);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// A FILETIME from a 64-bit file time.
        /// </summary>
        public static FILETIME ToFileTime(long fileTime) => new FILETIME { dwLowDateTime = (int)(fileTime & 0xFFFFFFFF), dwHighDateTime = (int)(fileTime >> 32) };

        /// <summary>
        /// The date's file time (UTC, 100-ns units since 1601); dates before 1601 give 0.
        /// </summary>
        public static long ToPositiveFileTime(this DateTime dateTime)
        {
            if (dateTime.Kind != DateTimeKind.Utc)
            {
                dateTime = dateTime.ToUniversalTime();
            }
            return dateTime.Ticks < _fileTimeEpochTicks ? 0 : dateTime.ToFileTimeUtc();
        }

        private static readonly long _fileTimeEpochTicks = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        /// <summary>
        /// Converts the value to <typeparamref name="T"/>, or returns <paramref name="defaultValue"/> if it can't.
        /// </summary>
        public static T ChangeType<T>(this object input, T defaultValue = default, IFormatProvider provider = null)
        {
            return TryChangeType(input, provider, out T value) ? value : defaultValue;
        }

        /// <summary>
        /// Tries to convert the value to <typeparamref name="T"/> with the invariant culture.
        /// </summary>
        public static bool TryChangeType<T>(this object input, out T value) => TryChangeType(input, null, out value);

        /// <summary>
        /// Tries to convert the value to <typeparamref name="T"/>. Null converts only to reference and nullable types.
        /// </summary>
        public static bool TryChangeType<T>(this object input, IFormatProvider provider, out T value)
        {
            if (TryChangeType(input, typeof(T), provider, out object result))
            {
                value = (T)result;
                return true;
            }

            value = default;
            return false;
        }

        private static bool TryChangeType(object input, Type conversionType, IFormatProvider provider, out object value)
        {
            provider = provider ?? CultureInfo.InvariantCulture;
            if (input == null || input is DBNull)
            {
                value = null;
                return !conversionType.IsValueType || Nullable.GetUnderlyingType(conversionType) != null;
            }

            if (conversionType.IsInstanceOfType(input))
            {
                value = input;
                return true;
            }

            var underlying = Nullable.GetUnderlyingType(conversionType);
            if (underlying != null)
                return TryChangeType(input, underlying, provider, out value);

            value = null;
            try
            {
                if (conversionType == typeof(string))
                {
                    value = input is byte[] bytes ? ToHexa(bytes) : Convert.ToString(input, provider);
                    return true;
                }

                var text = input as string;
                if (conversionType.IsEnum)
                {
                    if (text != null)
                    {
                        text = text.Trim();
                        if (text.Length == 0)
                            return false;

                        // names, comma-separated flags or numbers
                        value = Enum.Parse(conversionType, text, true);
                    }
                    else
                    {
                        // an integral value of the enum's own width converts bit for bit (an Int32 with its high bit
                        // set to an enum over UInt32); TypeCode pairs the signed and unsigned types of each width
                        var code = Convert.GetTypeCode(input);
                        var integralType = Enum.GetUnderlyingType(conversionType);
                        var sameWidth = code >= TypeCode.SByte && code <= TypeCode.UInt64 && (code - TypeCode.SByte) / 2 == (Type.GetTypeCode(integralType) - TypeCode.SByte) / 2;
                        value = Enum.ToObject(conversionType, sameWidth ? input : Convert.ChangeType(input, integralType, provider));
                    }

                    // a number that names no member converts only to a flags enum
                    return conversionType.IsDefined(typeof(FlagsAttribute), false) || Enum.IsDefined(conversionType, value);
                }

                if (conversionType == typeof(bool) && text != null)
                {
                    text = text.Trim();
                    if (bool.TryParse(text, out bool b))
                    {
                        value = b;
                        return true;
                    }

                    if (long.TryParse(text, NumberStyles.Integer, provider, out long l))
                    {
                        value = l != 0;
                        return true;
                    }
                    return false;
                }

                if (conversionType == typeof(Guid))
                {
                    if (input is byte[] bytes && bytes.Length == 16)
                    {
                        value = new Guid(bytes);
                        return true;
                    }

                    if (text != null && Guid.TryParse(text.Trim(), out Guid guid))
                    {
                        value = guid;
                        return true;
                    }
                    return false;
                }

                if (conversionType == typeof(DateTimeOffset) && input is DateTime dt)
                {
                    value = new DateTimeOffset(dt);
                    return true;
                }

                if (conversionType == typeof(DateTime) && input is DateTimeOffset dto)
                {
                    value = dto.LocalDateTime;
                    return true;
                }

                if (input is IConvertible && typeof(IConvertible).IsAssignableFrom(conversionType))
                {
                    value = Convert.ChangeType(input, conversionType, provider);
                    return true;
                }

                var culture = provider as CultureInfo ?? CultureInfo.InvariantCulture;
                var converter = TypeDescriptor.GetConverter(conversionType);
                if (converter.CanConvertFrom(input.GetType()))
                {
                    value = converter.ConvertFrom(null, culture, input);
                    return true;
                }

                converter = TypeDescriptor.GetConverter(input);
                if (converter.CanConvertTo(conversionType))
                {
                    value = converter.ConvertTo(null, culture, input, conversionType);
                    return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException || e is NotSupportedException)
            {
                value = null;
            }
            return false;
        }
    }
}
