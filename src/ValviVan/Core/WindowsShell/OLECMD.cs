/*
 * Pairs a command id with its OLECMDF state; ToString prints both.
 */
using ShellN;
using System;

namespace ValviVan.Core.WindowsShell
{
    public struct OLECMD
    {
        public Int32 cmdID;
        public OLECMDF cmdf;

        public override String ToString()
        {
            return cmdID + " " + cmdf;
        }
    }
}
