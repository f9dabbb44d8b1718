/*
 * A separator item created without a menu, so it has no Id or Index, a read-only child list and
 * fixed values for state, type, text and verb.
 */
using ValviVan.Core.WindowsShell;
using System;

namespace ValviVan.Core
{
    public sealed class ShellMenuSeparatorItem : ShellMenuItem
    {
        public ShellMenuSeparatorItem() : base(null)
        {
            this.Items.IsReadOnly = true;
        }

        /// <summary>
        /// Only getters are overridden, so the base setters still accept values, but reads always
        /// return these fixed values.
        /// </summary>
        public override MFS State => MFS.MFS_GRAYED;

        public override MFT Type => MFT.MFT_SEPARATOR;

        public override String Text => null;

        public override String Verb => null;

        public override string ToString()
        {
            return "-";
        }
    }
}
