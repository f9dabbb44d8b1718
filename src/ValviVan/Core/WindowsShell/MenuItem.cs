/*
 * Represents one entry of a shell Menu as a tree. Each item holds its own subitems in _items.
 * AllItems walks the tree depth-first, and Dispose frees each item's bitmap and then recurses into
 * its subitems.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// An item of a shell <see cref="Menu"/>, with its subitems.
    /// </summary>
    public sealed class MenuItem : IDisposable
    {
        /// <summary>
        /// This is internal so the owning Menu can fill it; callers see it only through Items.
        /// </summary>
        internal readonly List<MenuItem> _items = new List<MenuItem>();

        internal MenuItem(Menu menu)
        {
            Menu = menu;
        }

        public Menu Menu { get; }

        public IReadOnlyList<MenuItem> Items => _items;

        /// <summary>
        /// Gets the subitems, depth-first, each item before its own subitems.
        /// </summary>
        public IEnumerable<MenuItem> AllItems
        {
            // A parent comes before its own subitems, and those come before its next sibling. For
            // example, A with subitem A1, followed by B, yields A, A1, B.
            get
            {
                foreach (var item in _items)
                {
                    yield return item;

                    foreach (var subitem in item.AllItems)
                    {
                        yield return subitem;
                    }
                }
            }
        }

        public int Id { get; internal set; }
        public int Index { get; internal set; }
        public string Text { get; internal set; }
        public string Verb { get; internal set; }
        public MFT Type { get; internal set; }
        public MFS State { get; internal set; }
        public Bitmap Bitmap { get; internal set; }
        public HBMMENU BitmapCode { get; internal set; }

        /// <summary>
        /// Gets the text without its accelerator markers.
        /// </summary>
        public string DisplayText => Text?.Replace("&", string.Empty);

        /// <summary>
        /// MFT_SEPARATOR is a real bit, so HasFlag tests it correctly.
        /// </summary>
        public bool IsSeparator => Type.HasFlag(MFT.MFT_SEPARATOR);

        public override string ToString() => DisplayText;

        /// <summary>
        /// An item owns its bitmap, so disposing the root frees every bitmap in the tree.
        /// </summary>
        public void Dispose()
        {
            Bitmap?.Dispose();
            foreach (var item in _items)
            {
                item.Dispose();
            }
        }
    }
}
