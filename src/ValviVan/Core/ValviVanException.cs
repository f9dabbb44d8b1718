/*
 * The library's base exception. Its messages may start with a code written as SHB, digits and a
 * colon; GetCode parses that code, and Code applies GetCode to Message.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace ValviVan.Core
{
    [Serializable]
    public class ValviVanException : Exception
    {
        public const String Prefix = "SHB";

        public ValviVanException() : base("SHB0001: ValviVan exception.")
        {
        }

        public ValviVanException(String message) : base(message)
        {
        }

        public ValviVanException(String message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The base receives a null message, so Message is the framework's default text and Code is
        /// computed from that text.
        /// </summary>
        public ValviVanException(Exception innerException) : base(null, innerException)
        {
        }

        protected ValviVanException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Example: "SHB0001: ValviVan exception." gives 1. Null, a missing prefix or colon, or
        /// anything but plain digits between them gives -1, since NumberStyles.None rejects signs
        /// and spaces. For instance, "SHB 12:" and "SHB:" both give -1.
        /// </summary>
        public static Int32 GetCode(String message)
        {
            if (message == null)
            {
                return -1;
            }

            // Must starts with the prefix
            if (!message.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return -1;
            }

            // The prefix must be followed by a number
            Int32 semiPos = message.IndexOf(':', Prefix.Length);
            if (semiPos < 0)
            {
                return -1;
            }
            if (Int32.TryParse(message.Substring(Prefix.Length, semiPos - Prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out Int32 result))
            {
                return result;
            }

            return -1;
        }

        public Int32 Code => ValviVanException.GetCode(this.Message);
    }
}
