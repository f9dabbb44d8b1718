/*
 * Represents one menu entry with its text, verb, state and type flags, an optional image and child
 * items. An item created with a menu takes its Id and Index from that menu's counters; one created
 * without a menu gets neither. The image is either a managed Bitmap or a native handle. BitmapPath
 * lazily writes the Bitmap to a PNG in the temp folder, named by a CRC-64 of its pixels, so equal
 * images share one file. ImportToMenu deep-copies an item tree into another menu, and Dispose
 * releases the managed bitmap.
 */
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace ValviVan.Core
{
    public class ShellMenuItem : IDisposable
    {
        private const Int32 FCIDM_SHVIEWLAST = 0x7FFF;
        private IntPtr _bitmapHandle;
        private Bitmap _bitmap;
        private Lazy<String> _savedBitmapPath;
        private String _bitmapPath;
        private Boolean _disposedValue;

        /// <summary>
        /// Clamps an id to 0..0x7FFF: -5 becomes 0, 40000 becomes 32767, and 100 stays 100.
        /// </summary>
        internal static Int32 NormalizeId(Int32 id)
        {
            if (id < 0)
            {
                return 0;
            }
            if (id > FCIDM_SHVIEWLAST)
            {
                return FCIDM_SHVIEWLAST;
            }
            return id;
        }

        public event EventHandler<ShellMenuInvokeEventArgs> Invoke;

        public ShellMenuItem(ShellMenu menu, String text) : this(menu)
        {
            this.Text = text;
        }

        /// <summary>
        /// With a null menu the child list has no owning menu, and Id and Index stay 0.
        /// </summary>
        public ShellMenuItem(ShellMenu menu)
        {
            if (menu == null)
            {
                this.Items = new ShellMenuItemList();
            }
            else
            {
                this.Items = new ShellMenuItemList(menu);
            }

            this.Menu = menu;
            if (menu != null)
            {
                Id = menu.GetId();
                Index = menu.GetIndex();
            }
            InsertBeforeItem = -1;
            // The saved path is computed on the first read of BitmapPath and then cached, even
            // across threads, until the bitmap changes.
            _savedBitmapPath = new Lazy<String>(SaveBitmap, isThreadSafe: true);
        }

        public ShellMenu Menu { get; }

        public virtual ShellMenuItemList Items { get; }

        public IEnumerable<ShellMenuItem> AllItems
        {
            get
            {
                foreach (ShellMenuItem item in this.Items)
                {
                    yield return item;
                    foreach (ShellMenuItem subItem in item.AllItems)
                    {
                        yield return subItem;
                    }
                }
            }
        }

        public Int32 Id { get; internal set; }
        public Int32 MenuId { get; internal set; }
        public Int32 Index { get; internal set; }

        public virtual Int32 InsertBeforeItem { get; set; }
        public virtual Boolean InsertBeforeByPosition { get; set; }

        public String NewMenuPlaceholderPath { get; set; }

        public String TopNewMenuPlaceholderPath { get; set; }


        /// <summary>
        /// An inverse view of InsertBeforeByPosition. Both read and write the same flag, so setting
        /// one to true sets the other to false.
        /// </summary>
        public Boolean InsertBeforeById
        {
            get => !this.InsertBeforeByPosition;
            set
            {
                this.InsertBeforeByPosition = !value;
            }
        }

        public virtual String Text { get; set; }

        public virtual String Verb { get; set; }

        public virtual String Help { get; set; }

        public virtual MFS State { get; set; }

        public virtual MFT Type { get; set; }

        public virtual IntPtr NativeTag { get; set; }

        public virtual Object Tag { get; set; }

        /// <summary>
        /// Removes every ampersand from Text, so &amp;Open becomes Open; a null Text gives null.
        /// </summary>
        public String DisplayText => this.Text?.Replace("&", String.Empty);

        /// <summary>
        /// Gets and sets the <see cref="Bitmap"/> of this <see cref="ShellMenuItem"/>.
        /// This replaces the <see cref="BitmapCode"/> or the <see cref="BitmapHandle"/>.
        /// </summary>
        public Bitmap Bitmap
        {
            get => _bitmap;
            internal set
            {
                // The previous Bitmap is disposed, so a caller must not keep using it. The
                // saved-path cache is reset, so the next BitmapPath read saves the new image.
                _bitmap?.Dispose();
                _bitmap = value;
                _bitmapHandle = IntPtr.Zero;
                _savedBitmapPath = new Lazy<String>(SaveBitmap, isThreadSafe: true);
            }
        }

        /// <summary>
        /// Gets and sets the "Special" bitmap handle for this <see cref="ShellMenuItem"/>.
        /// This replaces the <see cref="BitmapCode"/> or the <see cref="Bitmap"/>.
        /// </summary>
        public IntPtr BitmapHandle
        {
            get => _bitmapHandle;
            internal set
            {
                // Setting a handle discards and disposes any managed Bitmap; the old handle is not
                // released here.
                _bitmap?.Dispose();
                _bitmap = null;
                _bitmapHandle = value;
                _savedBitmapPath = new Lazy<String>(SaveBitmap, isThreadSafe: true);
            }
        }

        /// <summary>
        /// Gets and sets the "Special" bitmap for this <see cref="ShellMenuItem"/>.
        /// This replaces the <see cref="Bitmap"/> or the <see cref="BitmapHandle"/>.
        /// </summary>
        public HBMMENU BitmapCode
        {
            // Reads the handle as an HBMMENU code and writes a code through the BitmapHandle
            // setter, so setting it also clears Bitmap.
            get => (HBMMENU)BitmapHandle.ToInt32();
            internal set => BitmapHandle = new IntPtr((Int32)value);
        }

        public String BitmapPath
        {
            // An explicitly set path wins, and setting it back to null falls back to the generated
            // path. With no Bitmap, the generated path is null.
            get => _bitmapPath ?? _savedBitmapPath.Value;
            set => _bitmapPath = value;
        }

        public Boolean IsRadioCheck
        {
            get => (Type & MFT.MFT_RADIOCHECK) == MFT.MFT_RADIOCHECK;
            set
            {
                if (value)
                {
                    Type |= MFT.MFT_RADIOCHECK;
                }
                else
                {
                    Type &= ~MFT.MFT_RADIOCHECK;
                }
            }
        }

        /// <summary>
        /// These flag properties set or clear one bit and keep the others. For example, with State
        /// MFS_CHECKED | MFS_GRAYED, setting IsChecked to false leaves MFS_GRAYED.
        /// </summary>
        public Boolean IsChecked
        {
            get => (State & MFS.MFS_CHECKED) == MFS.MFS_CHECKED;
            set
            {
                if (value)
                {
                    State |= MFS.MFS_CHECKED;
                }
                else
                {
                    State &= ~MFS.MFS_CHECKED;
                }
            }
        }

        public Boolean IsGrayed
        {
            get => (State & MFS.MFS_GRAYED) == MFS.MFS_GRAYED;
            set
            {
                if (value)
                {
                    State |= MFS.MFS_GRAYED;
                }
                else
                {
                    State &= ~MFS.MFS_GRAYED;
                }
            }
        }

        public Boolean IsHilite
        {
            get => (State & MFS.MFS_HILITE) == MFS.MFS_HILITE;
            set
            {
                if (value)
                {
                    State |= MFS.MFS_HILITE;
                }
                else
                {
                    State &= ~MFS.MFS_HILITE;
                }
            }
        }

        public Boolean IsDefault
        {
            get => (State & MFS.MFS_DEFAULT) == MFS.MFS_DEFAULT;
            set
            {
                if (value)
                {
                    State |= MFS.MFS_DEFAULT;
                }
                else
                {
                    State &= ~MFS.MFS_DEFAULT;
                }
            }
        }

        public Boolean IsSeparator
        {
            get => (Type & MFT.MFT_SEPARATOR) == MFT.MFT_SEPARATOR;
            set
            {
                if (value)
                {
                    Type |= MFT.MFT_SEPARATOR;
                }
                else
                {
                    Type &= ~MFT.MFT_SEPARATOR;
                }
            }
        }

        private static UInt64 ComputeChecksum(Bitmap bmp)
        {
            // Locks the whole image in its own pixel format and copies Stride * Height bytes, row
            // padding included, so the same pixels in the same format give the same checksum.
            BitmapData bmpData = bmp.LockBits(
                    new Rectangle(0, 0, bmp.Width, bmp.Height),
                    ImageLockMode.ReadOnly, bmp.PixelFormat);
            byte[] data;
            try
            {
                data = new byte[bmpData.Stride * bmpData.Height];
                Marshal.Copy(bmpData.Scan0, data, 0, data.Length);
            }
            finally
            {
                // UnlockBits runs in finally, so the bitmap stays usable even if the copy throws.
                bmp.UnlockBits(bmpData);
            }

            return Crc64Iso.Compute(data);
        }

        protected virtual String SaveBitmap()
        {
            Bitmap bmp = this.Bitmap;
            if (bmp == null)
            {
                return null;
            }

            UInt64 checksum = ComputeChecksum(bmp);
            // The file name is the decimal checksum plus .png in the user's temp folder. An
            // existing file with that name is reused, not rewritten.
            String result = Path.Combine(Path.GetTempPath(), checksum.ToString() + ".png");
            if (!File.Exists(result))
            {
                // The save goes through IOUtilities.WrapSharingViolations, because another item
                // with the same image may be writing the same path.
                IOUtilities.WrapSharingViolations(() => bmp.Save(result), null, 10, 100);
            }
            return result;
        }

        /// <summary>
        /// Copies text, verb, state, type, tag, insertion settings, placeholder paths, MenuId and
        /// BitmapPath, and imports each child recursively. Help, NativeTag, the Bitmap object and
        /// Invoke handlers are not carried over. Reading this.BitmapPath here may save the bitmap
        /// to disk first.
        /// </summary>
        public virtual ShellMenuItem ImportToMenu(ShellMenu menu)
        {
            if (menu == null) throw new ArgumentNullException(nameof(menu));

            // Special case, this item is already from the provide menu,
            // so no need to clone.
            if (object.ReferenceEquals(this.Menu, menu))
            {
                return this;
            }

            // The copy takes a fresh Id and Index from the target menu. Children are imported
            // after their parent, so numbering follows depth-first order.
            ShellMenuItem result = new ShellMenuItem(menu, this.Text);
            result.BitmapPath = this.BitmapPath;
            result.InsertBeforeItem = this.InsertBeforeItem;
            result.InsertBeforeByPosition = this.InsertBeforeByPosition;
            result.NewMenuPlaceholderPath = this.NewMenuPlaceholderPath;
            result.TopNewMenuPlaceholderPath = this.TopNewMenuPlaceholderPath;
            result.InsertBeforeById = this.InsertBeforeById;
            result.Text = this.Text;
            result.Verb = this.Verb;
            result.State = this.State;
            result.Type = this.Type;
            result.Tag = this.Tag;
            result.MenuId = this.MenuId;

            foreach (ShellMenuItem item in this.Items)
            {
                ShellMenuItem subItem = item.ImportToMenu(menu);
                result.Items.Add(subItem);
            }

            return result;
        }

        public static Boolean IsBitmap(IntPtr bitmapHandle)
        {
            // Zero and every HBMMENU code count as not a bitmap, since those values are codes
            // rather than bitmap handles.
            if (bitmapHandle == IntPtr.Zero)
            {
                return false;
            }

            foreach (Int32 code in Enum.GetValues(typeof(HBMMENU)))
            {
                if (bitmapHandle == new IntPtr(code))
                {
                    return false;
                }
            }
            return true;
        }

        public static Bitmap GetBitmap(IntPtr bitmapHandle)
        {
            if (!IsBitmap(bitmapHandle))
            {
                return null;
            }

            return ImageUtilities.GetBitmap(bitmapHandle, true);
        }

        /// <summary>
        /// Used by ShellMenu.Invoke. It forwards to the virtual overload with this item as sender,
        /// so subclasses can override the handling.
        /// </summary>
        internal void OnInvoke(ShellMenuInvokeEventArgs e)
        {
            OnInvoke(this, e);
        }

        protected virtual void OnInvoke(Object sender, ShellMenuInvokeEventArgs e)
        {
            this.Invoke?.Invoke(sender, e);
        }

        public override string ToString()
        {
            return Text;
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Guards against disposing twice. The finalizer passes false and leaves the Bitmap
            // alone, because that managed object may already be finalized.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _bitmap?.Dispose();
                }
                _disposedValue = true;
            }
        }

        ~ShellMenuItem()
        {
            Dispose(disposing: false);
        }


        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
