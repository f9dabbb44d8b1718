/*
 * File dialog event data with an optional overwrite response; null means the handler gave none.
 */
namespace ValviVan.Core
{
  using ValviVan.Core.WindowsShell;

  public sealed class OverwriteFileDialogEventArgs : FileDialogEventArgs
  {
    internal OverwriteFileDialogEventArgs(FileDialogEventType type, ShellFolder folder)
        : base(type, folder)
    {
    }

    public FDE_OVERWRITE_RESPONSE? Response { get; set; }
  }
}
