/*
 * Carries one progress report for an event: the total amount of work and the amount completed so
 * far.
 */
using System;

namespace ValviVan.Core.Utilities
{
    public sealed class FileUpdateProgressEventArgs : EventArgs
    {
        internal FileUpdateProgressEventArgs(int workTotal, int workSoFar)
        {
            this.WorkTotal = workTotal;
            this.WorkSoFar = workSoFar;

        }

        public int WorkTotal { get; }
        public int WorkSoFar { get; }
    }
}
