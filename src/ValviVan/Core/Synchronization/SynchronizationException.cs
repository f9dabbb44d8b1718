using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The exception that is thrown when a synchronizer error occurs.
    /// </summary>
    [Serializable]
    public class SynchronizationException : Exception
    {
        /// <summary>
        /// Coded messages start with this prefix, then digits, then a colon, as in the default
        /// "SYN0001: ...".
        /// </summary>
        public const string Prefix = "SYN";

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizationException"/> class.
        /// </summary>
        public SynchronizationException()
            : base("SYN0001: SynchronizationException exception.")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizationException"/> class with a
        /// specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public SynchronizationException(string? message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizationException"/> class with a
        /// specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">
        /// The exception that is the cause of the current exception, or a null reference
        /// if no inner exception is specified.
        /// </param>
        public SynchronizationException(string? message, Exception? innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// A null message makes the base Exception supply its default text. That text has no "SYN"
        /// code, so Code returns -1.
        /// </summary>
        public SynchronizationException(Exception? innerException) : base(null, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizationException"/> class.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Streaming context.</param>
        protected SynchronizationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Returns the number between "SYN" and the first colon, for example "SYN0042: x" gives 42.
        /// It returns -1 for null, a missing prefix or colon, or digits that do not parse;
        /// NumberStyles.None rejects signs and spaces.
        /// </summary>
        public static int GetCode(string? message)
        {
            if (message == null)
            {
                return -1;
            }
            if (!message.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return -1;
            }
            var index = message.IndexOf(':', Prefix.Length);
            if (index < 0)
            {
                return -1;
            }
            if (int.TryParse(message.Substring(Prefix.Length, index - Prefix.Length), 
                NumberStyles.None, CultureInfo.InvariantCulture, out int result))
            {
                return result;
            }
            return -1;
        }

        public int Code => GetCode(Message);
    }
}
