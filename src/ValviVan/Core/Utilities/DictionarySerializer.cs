using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Writes a dictionary as "name=value" pairs joined by a separator, and reads it back.
    /// Backslash escapes a backslash, the separator and the assignment character; a null value is written as the name alone.
    /// </summary>
    public static class DictionarySerializer<T>
    {
        public static string Serialize(IDictionary<string, T> dictionary, IFormatProvider provider = null, char separator = ';', char assignment = '=')
        {
            if (dictionary == null)
                return null;

            var sb = new StringBuilder();
            foreach (var kv in dictionary)
            {
                if (sb.Length > 0)
                {
                    sb.Append(separator);
                }

                Escape(sb, kv.Key, separator, assignment);
                if (kv.Value != null)
                {
                    sb.Append(assignment);
                    Escape(sb, string.Format(provider ?? CultureInfo.InvariantCulture, "{0}", kv.Value), separator, assignment);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a text written by <see cref="Serialize"/>; null gives an empty dictionary. Values that don't convert to <typeparamref name="T"/> are read as the default value.
        /// </summary>
        public static IDictionary<string, T> Deserialize(string text, IFormatProvider provider = null, char separator = ';', char assignment = '=')
        {
            var dictionary = new Dictionary<string, T>();
            if (string.IsNullOrEmpty(text))
                return dictionary;

            var sb = new StringBuilder();
            string name = null;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == separator)
                {
                    if (name == null)
                    {
                        if (sb.Length > 0)
                        {
                            dictionary[sb.ToString()] = default;
                        }
                    }
                    else
                    {
                        dictionary[name] = Conversions.ChangeType<T>(sb.ToString(), default, provider);
                    }

                    name = null;
                    sb.Clear();
                }
                else if (text[i] == assignment && name == null)
                {
                    name = sb.ToString();
                    sb.Clear();
                }
                else
                {
                    if (text[i] == '\\' && i + 1 < text.Length)
                    {
                        i++;
                    }
                    sb.Append(text[i]);
                }
            }
            return dictionary;
        }

        private static void Escape(StringBuilder sb, string text, char separator, char assignment)
        {
            foreach (var c in text)
            {
                if (c == '\\' || c == separator || c == assignment)
                {
                    sb.Append('\\');
                }
                sb.Append(c);
            }
        }
    }
}
