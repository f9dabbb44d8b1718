/*
 * Orders bitmaps from least to most color-rich, then by size, and Direction can reverse the whole
 * order. Compare rejects nulls and treats the same instance as equal. Otherwise PrivateCompare
 * tries tie-breakers in turn: the IconInformation color count in each Tag, then a color count
 * taken from the palette or pixel format, then pixel area, then the reversed icon index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;

namespace ValviVan.Core.Utilities
{
    public class IconComparer : IComparer<Bitmap>
    {
        /// <summary>
        /// Defaults to Ascending, the enum's zero value; Descending negates every result from
        /// PrivateCompare.
        /// </summary>
        public virtual ListSortDirection Direction { get; set; }

        public virtual int Compare(Bitmap x, Bitmap y)
        {
            if (x == null)
            {
                throw new ArgumentNullException(nameof(x));
            }

            if (y == null)
            {
                throw new ArgumentNullException(nameof(y));
            }

            // Equal references are equal
            if (ReferenceEquals(x, y))
            {
                // The same instance compares equal without reading any bitmap properties.
                return 0;
            }

            var result = PrivateCompare(x, y);
            return (this.Direction == ListSortDirection.Ascending) ? result : -result;
        }

        /// <summary>
        /// A non-empty palette wins; otherwise the count comes from a fixed per-format table, and
        /// unrecognized formats give 0, so they sort before every known format.
        /// </summary>
        private static uint GetColorCount(Bitmap bmp)
        {
            if (bmp.Palette.Entries.Length != 0)
            {
                return (uint)bmp.Palette.Entries.Length;
            }

            switch (bmp.PixelFormat)
            {
                case PixelFormat.Format16bppArgb1555: return UInt16.MaxValue + 1U;
                case PixelFormat.Format16bppGrayScale: return UInt16.MaxValue + 1U;
                case PixelFormat.Format16bppRgb555: return UInt16.MaxValue / 2U + 1U;
                case PixelFormat.Format16bppRgb565: return UInt16.MaxValue + 1U;
                case PixelFormat.Format1bppIndexed: return UInt16.MaxValue / UInt16.MaxValue + 1U;
                case PixelFormat.Format24bppRgb: return (UInt32)Math.Pow(2, 24);
                case PixelFormat.Format32bppArgb: return UInt32.MaxValue;
                case PixelFormat.Format32bppPArgb: return UInt32.MaxValue;
                case PixelFormat.Format32bppRgb: return (UInt32)Math.Pow(2, 24);
                case PixelFormat.Format48bppRgb: return (UInt32)Math.Pow(2, 24);
                case PixelFormat.Format4bppIndexed: return (UInt32)Math.Pow(2, 3);
                case PixelFormat.Format64bppArgb: return (UInt32)Math.Pow(2, 24);
                case PixelFormat.Format64bppPArgb: return UInt32.MaxValue;
                // Example: 65535 / 256 is 255 in integer division, and adding 1 gives 256.
                case PixelFormat.Format8bppIndexed: return UInt16.MaxValue / 256U + 1U;
                default: return 0; // unknown
            }
        }

        private static int PrivateCompare(Bitmap x, Bitmap y)
        {
            //
            // Discriminate by icon information color count
            //

            var x2 = x.Tag as IconInformation;
            var y2 = y.Tag as IconInformation;
            // Applies only when both bitmaps carry IconInformation; otherwise, or when the counts
            // match, the derived color counts decide.
            if (x2 != null && y2 != null)
            {
                if (x2.ColorCount != y2.ColorCount)
                {
                    // SortableColorCount maps a ColorCount of 0 to Int32.MaxValue, so a count of 0
                    // sorts after a count of 16.
                    return x2.SortableColorCount.CompareTo(y2.SortableColorCount);
                }
            }

            //
            // Discriminate by palette count
            //

            var xColorCount = GetColorCount(x);
            var yColorCount = GetColorCount(y);
            if (xColorCount != yColorCount)
            {
                return xColorCount.CompareTo(yColorCount);
            }

            //
            // Discriminate by bitmap size
            //

            var xPixelCount = x.Width * x.Height;
            var yPixelCount = y.Width * y.Height;
            if (xPixelCount != yPixelCount)
            {
                // Compares pixel area, so 16x16 = 256 sorts before 32x32 = 1024.
                return xPixelCount.CompareTo(yPixelCount);
            }

            //
            // Discriminate by index
            //

            if (x2 == null || y2 == null)
            {
                // Bitmaps without icon information that match on color count and size compare as
                // equal.
                return 0;
            }

            // Negated so that, in ascending order, a higher Index comes first.
            return (-1) * x2.Index.CompareTo(y2.Index);
        }
    }
}
