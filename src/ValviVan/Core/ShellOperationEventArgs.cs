/*
 * Carries one shell item operation request, such as a rename, to a handler. Input fields have
 * internal setters, while the handler returns results through NewIdList, NewId and HResult.
 * PropertyValues is a read-only view of the internal dictionary.
 */
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;
using System;
using System.Collections.Generic;

namespace ValviVan.Core
{
    public sealed class ShellOperationEventArgs : EventArgs
    {
        internal readonly Dictionary<PropertyKey, Object> _propertyValues = new Dictionary<PropertyKey, Object>();

        internal ShellOperationEventArgs()
        {
            // Starts as a failure value rather than S_OK; handlers overwrite it with their result.
            HResult = unchecked((Int32)0x80004001);
        }

        public ShellItem Item { get; internal set; }

        public ShellOperation Operation { get; internal set; }

        public TRANSFER_SOURCE_FLAGS Flags { get; internal set; }

        public SHGDNF DesignName { get; internal set; }

        public String NewName { get; internal set; }

        public IntPtr HwndOwner { get; internal set; }

        public ShellItemIdList ParentIdList { get; internal set; }

        public IReadOnlyDictionary<PropertyKey, Object> PropertyValues => _propertyValues;

        /// <summary>
        /// Reads the last id of NewIdList. Setting it is allowed only for SetNameOf, and replaces
        /// the list with a one-element list, or with null. NewIdList itself can be set for any
        /// operation.
        /// </summary>
        public ShellItemId NewId
        {
            get => NewIdList?.Last;
            set
            {
                if (Operation != ShellOperation.SetNameOf)
                {
                    throw new InvalidOperationException();
                }

                if (value == null)
                {
                    NewIdList = null;
                }
                else
                {
                    NewIdList = new ShellItemIdList(new ShellItemId[] { value });
                }
            }
        }

        public ShellItemIdList NewIdList { get; set; }

        public Int32 HResult { get; set; }
    }
}
