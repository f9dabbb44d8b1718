/*
 * Holds the bind handler GUIDs passed to IShellItem.BindToHandler. Two are literal values here,
 * and the other four are read from ShellUtilities when the class initializes, so both classes hand
 * out the same ids.
 */
using System;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Bind handler ids for IShellItem.BindToHandler.
    /// </summary>
    public static class BHID
    {
        public static readonly Guid BHID_SFObject = new Guid("3981e224-f559-11d3-8e3a-00c04f6837d5");
        public static readonly Guid BHID_SFUIObject = ShellUtilities.BHID_SFUIObject;
        public static readonly Guid BHID_Stream = new Guid("1cebb3ab-7c10-499a-a417-92ca16c4cb83");
        public static readonly Guid BHID_EnumItems = ShellUtilities.BHID_EnumItems;
        public static readonly Guid BHID_DataObject = ShellUtilities.BHID_DataObject;
        public static readonly Guid BHID_PropertyStore = ShellUtilities.BHID_PropertyStore;
    }
}
