namespace ValviVan.Core
{
  using ValviVan.Core.WindowsShell;
  using System;
  using System.Collections.Generic;

  public class MergingContextMenuEventArgs : EventArgs
  {
    internal MergingContextMenuEventArgs(
        ShellMenuMergeType mergeType,
        ShellFolder folder,
        List<ShellItem> items,
        ShellMenu existingMenu,
        ShellMenu appendMenu)
    {
      MergeType = mergeType;
      Folder = folder;
      // AsReadOnly wraps the given list without copying, so later changes to it show through
      // Items; a null list throws here.
      Items = items.AsReadOnly();
      ExistingMenu = existingMenu;
      AppendMenu = appendMenu;
    }

    public ShellMenuMergeType MergeType { get; }
    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    /// <summary>
    /// Gets the items of the folder that are in a selection.
    /// </summary>
    public IReadOnlyList<ShellItem> Items { get; }
    public ShellMenu ExistingMenu { get; }
    public ShellMenu AppendMenu { get; }
    /// <summary>
    /// Options and Hwnd are filled in by this assembly after construction; handlers can only read
    /// them.
    /// </summary>
    public CMF Options { get; internal set; }
    /// <summary>
    /// Gets the handle window that belongs to the sender.
    /// </summary>
    public IntPtr Hwnd { get; internal set; }
  }
}
