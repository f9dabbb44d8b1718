/*
 * Lets a handler narrow which file dialog properties apply. Properties starts as All, and _changed
 * turns true on the first different value and stays true even if All is later assigned again.
 */
namespace ValviVan.Core
{
  using System;

  public sealed class GetFileDialogPropertiesEventArgs : EventArgs
  {
    internal bool _changed;
    private FileDialogEventProperties _properties;

    internal GetFileDialogPropertiesEventArgs(ShellFolder folder, FileDialogEventType type)
    {
      Folder = folder;
      Type = type;
      _properties = FileDialogEventProperties.All;
    }

    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    public FileDialogEventType Type { get; }
    public FileDialogEventProperties Properties
    {
      get => _properties;
      set
      {
        if(_properties == value)
        {
          return;
        }
        _properties = value;
        _changed = true;
      }
    }
  }
}
