using System.Collections.Generic;
using System.ComponentModel;

namespace ValviVan.Core
{
    /// <summary>
    /// Event arguments sent by the Licensing events
    /// </summary>
    /// <seealso cref="CancelEventArgs" />
    public class LicensingEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Deriving from CancelEventArgs lets a handler set Cancel. The caller's dictionary is
        /// stored by reference, so its later changes show through Data.
        /// </summary>
        internal LicensingEventArgs(bool hasExpired, Dictionary<string, object> data)
        {
            this.HasExpired = hasExpired;
            this.Data = data;
        }

        /// <summary>
        /// <c>true</c> if the license has expired and requires and update
        /// </summary>
        public bool HasExpired { get; }

        /// <summary>
        /// Custom data passed to the event.
        /// </summary>
        public IReadOnlyDictionary<string, object> Data { get; }
    }
}
