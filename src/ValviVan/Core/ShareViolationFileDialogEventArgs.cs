namespace ValviVan.Core
{
  using ValviVan.Core.WindowsShell;

  /// <summary>
  /// Provides data for a file dialog share violation event.
  /// </summary>
  public class ShareViolationFileDialogEventArgs : FileDialogEventArgs
  {

    internal ShareViolationFileDialogEventArgs(FileDialogEventType type, ShellFolder folder)
        : base(type, folder)
    {
    }

    /// <summary>
    /// Null until a handler picks a response, so no choice differs from any explicit value.
    /// </summary>
    public FDE_SHAREVIOLATION_RESPONSE? Response { get; set; }
  }
}
