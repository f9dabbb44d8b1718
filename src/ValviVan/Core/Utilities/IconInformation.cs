/*
 * Describes one icon entry, settable only inside the assembly; IconComparer sorts by its color
 * counts and Index.
 */
using System;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Utilities
{
    public sealed class IconInformation
    {
        internal IconInformation()
        {
        }

        public string Id { get; internal set; }
        public int Index { get; internal set; }
        public string GroupId { get; internal set; }
        public int GroupIndex { get; internal set; }
        public int ColorCount { get; internal set; }

        /// <summary>
        /// Zero becomes Int32.MaxValue, so it ranks above every real count.
        /// </summary>
        internal int SortableColorCount => (this.ColorCount != 0) ? this.ColorCount : Int32.MaxValue;
    }
}
