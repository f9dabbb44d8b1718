/*
 * Event data carrying only an HRESULT code, set once by internal code and read-only afterward.
 */
using System;

#pragma warning disable CS1591  // Missing XML comment for publicly visible type or member

namespace ValviVan.Core.Utilities
{
    public sealed class FileFinishOperationsEventArgs : EventArgs
    {
        internal FileFinishOperationsEventArgs(int hr)
        {
            HResult = hr;
        }

        public int HResult { get; }
    }
}
