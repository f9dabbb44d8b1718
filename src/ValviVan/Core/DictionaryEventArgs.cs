using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ValviVan.Core
{
    /// <summary>
    /// Event arguments for methods whose role is to return a dictionary of strongly used keys in code.
    /// </summary>
    public class DictionaryEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Creates an instance of the class that contains the specified dictionary as the returned result.
        /// </summary>
        /// <param name="dictionary">The dictionary that will be returned by the method.</param>
        /// <param name="isCancelable">Allows the event method to cancel the ongoing event. And in this case, the dictionary will have to not be changed.</param>
        /// <exception cref="ArgumentNullException">When the dictionary parameter is null.</exception>
        public DictionaryEventArgs(IDictionary<string, object> dictionary, bool isCancelable = false)
        {
            // Rejecting null here guarantees Dictionary is never null.
            if (dictionary == null) throw new ArgumentNullException(nameof(dictionary));
            Dictionary = dictionary;
            // Handlers that cancel should leave Dictionary unchanged, since it is still what the
            // method returns.
            IsCancelable = isCancelable;
        }

        /// <summary>
        /// Gets whether the receiverer may cancel the event calling method or not.
        /// </summary>
        public bool IsCancelable { get; }

        /// <summary>
        /// Gets the dictionary being returned by this method.
        /// </summary>
        public IDictionary<string, object> Dictionary { get; }
    }
}
