/*
 * Gives initialization handlers a folder's id list, folder and starting HResult; a handler may
 * replace the folder and set either nullable option, and null means no option was given.
 */
namespace ValviVan.Core
{
  using System;

  public sealed class FolderInitEventArgs : EventArgs
  {
    internal FolderInitEventArgs(ShellItemIdList idList, ShellFolder folder, int hresult)
    {
      IdList = idList;
      Folder = folder;
      HResult = hresult;
    }

    public ShellItemIdList IdList { get; }
    /// <summary>
    /// Gets or sets the folder.
    /// </summary>
    public ShellFolder Folder { get; set; }
    public ShellFolderInitializationOptions? InitializeOptions { get; set; }
    public int HResult { get; set; }
    public ProxyCacheOptions? ProxyCacheOptions { get; set; }
  }
}
