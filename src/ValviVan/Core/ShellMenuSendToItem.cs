using ValviVan.Core.WindowsShell;
using System;

namespace ValviVan.Core
{
    /// <summary>
    /// This shell menu item will be replaced with the items of "SendTo" folder.
    /// Note that this item won't have a menu identifier as it will be resent by client.
    /// </summary>
    public sealed class ShellMenuSendToItem : ShellMenuItem
    {
        /// <summary>
        /// Detached, so Id and Index stay 0. The shell client replaces this item with the contents
        /// of the SendTo folder.
        /// </summary>
        public ShellMenuSendToItem() : base(null)
        {
            this.Items.IsReadOnly = true;
        }

        // Thou shalt not change items state
        public override string Help { get => base.Help; set => throw new NotSupportedException(); }
        /// <summary>
        /// Setting any of these throws NotSupportedException. Verb, InsertBeforeItem and the bitmap
        /// members stay settable.
        /// </summary>
        public override bool InsertBeforeByPosition { get => base.InsertBeforeByPosition; set => throw new NotSupportedException(); }
        public override IntPtr NativeTag { get => base.NativeTag; set => throw new NotSupportedException(); }
        public override MFS State { get => base.State; set => throw new NotSupportedException(); }
        public override object Tag { get => base.Tag; set => throw new NotSupportedException(); }
        public override string Text { get => base.Text; set => throw new NotSupportedException(); }
        public override MFT Type { get => base.Type; set => throw new NotSupportedException(); }

        public override string ToString()
        {
            return "SendTo";
        }
    }
}
