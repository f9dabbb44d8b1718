namespace ValviVan.Core
{
  using ValviVan.Core.WindowsPropertySystem;
  using System;

  public sealed class GetDynamicColumnDetailsEventArgs : EventArgs
  {
    internal GetDynamicColumnDetailsEventArgs(ShellFolder folder, PropertyKey key)
    {
      Folder = folder;
      PropertyKey = key;
      // Name falls back to the key's string form, so the column has a label even if no handler
      // sets one.
      Name = key.ToValueString();
      // Starting width until a handler sets another.
      DefaultWidth = 20;
    }

    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    public PropertyKey PropertyKey { get; }
    /// <summary>
    /// Gets or sets the flags.
    /// </summary>
    public PROPDESC_VIEW_FLAGS Flags { get; set; }
    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// Gets or sets the default width.
    /// </summary>
    public int DefaultWidth { get; set; }
    /// <summary>
    /// Gets the result of the call.
    /// </summary>
    public int HResult { get; set; }
  }
}
