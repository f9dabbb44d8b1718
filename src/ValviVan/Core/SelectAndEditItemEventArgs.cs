/*
 * Handled event data carrying a folder, an item id list and its flags; a handler sets Handled to
 * report that it dealt with the request.
 */
namespace ValviVan.Core
{
  using ValviVan.Core.WindowsShell;
  using System;
  using System.ComponentModel;

  public sealed class SelectAndEditItemEventArgs : HandledEventArgs
  {
    internal SelectAndEditItemEventArgs(ShellFolder folder, ShellItemIdList idList, NMCSAEI_FLAGS flags)
    {
      Folder = folder;
      ItemIdList = idList;
      Flags = flags;
    }

    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    public ShellItemIdList ItemIdList { get; }
    public NMCSAEI_FLAGS Flags { get; }
  }
}
