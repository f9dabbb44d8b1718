/*
 * Carries one shell change notification: two item id lists and the SHCNE code. For
 * SHCNE_EXTENDED_EVENT, the payload of the first item in each list is exposed as raw bytes, and
 * the first four bytes of the first list's payload are read as the SHCNEE subtype.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    public sealed class ChangeNotifyEventArgs : EventArgs
    {
        internal ChangeNotifyEventArgs(ShellItemIdList idl1, ShellItemIdList idl2, SHCNE @event)
        {
            IdList1 = idl1;
            IdList2 = idl2;

            Event = @event;

            if (Event == SHCNE.SHCNE_EXTENDED_EVENT)
            {
                if (idl1 != null && idl1.Count > 0)
                {
                    ExtendedEventData1 = idl1[0].Payload;
                    // A payload shorter than four bytes leaves ExtendedEvent at its default value
                    // instead of throwing.
                    if (ExtendedEventData1 != null && ExtendedEventData1.Length >= sizeof(int))
                    {
                        ExtendedEvent = (SHCNEE)BitConverter.ToInt32(ExtendedEventData1, 0);
                    }
                }

                if (idl2 != null && idl2.Count > 0)
                {
                    ExtendedEventData2 = idl2[0].Payload;
                }
            }
        }

        public ShellItemIdList IdList1 { get; }
        public ShellItemIdList IdList2 { get; }

        public SHCNE Event { get; }
        public SHCNEE ExtendedEvent { get; }

        /// <summary>
        /// Null when there is no first list; the path is computed again on each access.
        /// </summary>
        public string Path1
        {
            get
            {
                return IdList1?.GetPath();
            }
        }

        public string Path2
        {
            get
            {
                return IdList2?.GetPath();
            }
        }

        public string FileSystemPath1
        {
            get
            {
                return IdList1?.GetFileSystemPath();
            }
        }

        public string FileSystemPath2
        {
            get
            {
                return IdList2?.GetFileSystemPath();
            }
        }


        public byte[] ExtendedEventData1 { get; }
        public byte[] ExtendedEventData2 { get; }
    }
}
