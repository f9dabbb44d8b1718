/*
 * Asks handlers for the maximum length allowed for a given name. MaxLength starts at 0, and
 * _changed records whether any handler assigned a different value.
 */
namespace ValviVan.Core
{
  using System;

  public sealed class GetNameMaxLengthEventArgs : EventArgs
  {
    internal bool _changed;
    private int _maxLength;

    internal GetNameMaxLengthEventArgs(ShellFolder folder, string name)
    {
      Item = folder;
      Name = name;
    }

    /// <summary>
    /// Gets the item.
    /// </summary>
    public ShellItem Item { get; }
    public string Name { get; }
    public int MaxLength
    {
      get => _maxLength;
      set
      {
        if(_maxLength == value)
        {
          return;
        }
        _maxLength = value;
        _changed = true;
      }
    }
  }
}
