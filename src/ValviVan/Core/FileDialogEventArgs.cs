/*
 * Carries one file dialog event from the shell side to handlers. The event type and folder are
 * fixed at construction, and HResult starts at S_OK. The dialog handle, id lists, options, flags
 * and file name are filled in internally afterwards, and HResult is the only value a handler can
 * write back.
 */
namespace ValviVan.Core
{
  using ValviVan.Core.WindowsShell;
  using System;
  using System.Linq;
  using WinError = ShellN.HRESULT;

  public class FileDialogEventArgs : EventArgs
  {
    internal FileDialogEventArgs(FileDialogEventType type, ShellFolder folder)
    {
      Type = type;
      Folder = folder;
      HResult = WinError.S_OK;
    }

    public FileDialogEventType Type { get; }
    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    public IntPtr Hwnd { get; internal set; }
    /// <summary>
    /// Gets the folder item id list with which to initialize the dialog.
    /// </summary>
    public ShellItemIdList FolderIdList { get; internal set; }
    public ShellItemIdList CurrentSelectionIdList { get; internal set; }
    public ShellItemIdList[] ResultsIdLists { get; internal set; }
    public ShellItemIdList[] ItemsIdLists { get; internal set; }
    /// <summary>
    /// Gives the first entry of ItemsIdLists, or null when the array is null or empty; ResultIdList
    /// does the same for ResultsIdLists.
    /// </summary>
    public ShellItemIdList ItemIdList
    {
      get
      {
        var items = ItemsIdLists;
        return items?.FirstOrDefault();
      }
    }
    public ShellItemIdList ResultIdList
    {
      get
      {
        var items = ResultsIdLists;
        return items?.FirstOrDefault();
      }
    }
    /// <summary>
    /// Gets the file type index.
    /// </summary>
    public int FileTypeIndex { get; internal set; }
    public string FileName { get; internal set; }
    public bool IsCommonDialog { get; internal set; }
    /// <summary>
    /// IsFileSave and IsFolderPicker are both read from ViewFlags, so they stay false until
    /// ViewFlags has been set internally.
    /// </summary>
    public bool IsFileSave { get { return ViewFlags.HasFlag(CDB2GVF.CDB2GVF_ISFILESAVE); } }
    public bool IsFolderPicker { get { return ViewFlags.HasFlag(CDB2GVF.CDB2GVF_ISFOLDERPICKER); } }
    public FILEOPENDIALOGOPTIONS Options { get; internal set; }
    public long LParam { get; internal set; }
    public CDB2GVF ViewFlags { get; internal set; }
    public int HResult { get; set; }
  }
}
