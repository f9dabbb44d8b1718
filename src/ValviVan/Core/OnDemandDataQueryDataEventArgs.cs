/*
 * Event data naming the format being queried; the format is required and fixed, and Cancel comes
 * from CancelEventArgs.
 */
using System;
using System.ComponentModel;

namespace ValviVan.Core
{
    public class OnDemandDataQueryDataEventArgs : CancelEventArgs
    {
        public OnDemandDataQueryDataEventArgs(OnDemandDataFormat format)
        {
            if (format is null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            Format = format;
        }

        public OnDemandDataFormat Format { get; }
    }
}
