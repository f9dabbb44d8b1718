/*
 * Event data for one medium request, with a data object and a format that are required and fixed;
 * a handler answers by setting Medium, and leaving it null lets the caller fall back to the
 * format's own GetMedium.
 */
using System;

namespace ValviVan.Core
{
    public class OnDemandDataMediumGetEventArgs : EventArgs
    {
        public OnDemandDataMediumGetEventArgs(OnDemandDataObject dataObject, OnDemandDataFormat format)
        {
            if (dataObject is null)
            {
                throw new ArgumentNullException(nameof(dataObject));
            }

            if (format is null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            DataObject = dataObject;
            Format = format;
        }

        public OnDemandDataObject DataObject { get; }

        public OnDemandDataFormat Format { get; }

        public OnDemandDataMedium Medium { get; set; }
    }
}
