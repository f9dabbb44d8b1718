using System.Collections.Generic;

namespace ValviVan.Core
{
    public interface IDataObjectFormats
    {
        /// <summary>
        /// format is a clipboard format id, and bytes are its raw data.
        /// </summary>
        void SetFormat(int format, byte[] bytes);
    }

    public interface IPropertyStoreOwner
    {
        PropertyStore PropertyStore { get; }
    }

    public interface IShellItemEnumerator
    {
        IEnumerable<ShellItem> EnumItems(ShellItemEnumerationOptions options);
    }

    public interface IWithIdList
    {
        ShellItemIdList IdList { get; }
    }
}
