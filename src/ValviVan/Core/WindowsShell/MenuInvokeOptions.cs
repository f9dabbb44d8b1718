/*
 * Holds settings for a menu invoke; only Show gets a non-default value, SW_SHOW from the
 * constructor, and Point and VerbAsid are nullable so unset differs from zero.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    public class MenuInvokeOptions
    {
        public MenuInvokeOptions() => Show = SW.SW_SHOW;

        public virtual IntPtr Hwnd { get; set; }

        public virtual IntPtr IconHandle { get; set; }

        public virtual string Parameters { get; set; }

        public virtual string Directory { get; set; }

        public virtual string Verb { get; set; }

        public virtual int? VerbAsid { get; set; }

        public virtual int HotKey { get; set; }

        public virtual SW Show { get; set; }

        public virtual CMIC_MASK Mask { get; set; }

        public virtual POINT? Point { get; set; }
    }
}
