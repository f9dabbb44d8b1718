/*
 * Lets handlers state which characters names in a folder may or may not contain. Both strings
 * start null, and either setter sets _changed only when it receives a different value.
 */
namespace ValviVan.Core
{
  using System;

  public sealed class GetNameValidCharactersEventArgs : EventArgs
  {
    internal bool _changed;
    private string _validCharacters;
    private string _invalidCharacters;

    internal GetNameValidCharactersEventArgs(ShellFolder folder)
    {
      Folder = folder;
    }

    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    public string ValidCharacters
    {
      get => _validCharacters;
      set
      {
        // String equality here compares by value, so assigning an equal string counts as no
        // change.
        if(_validCharacters == value)
        {
          return;
        }
        _validCharacters = value;
        _changed = true;
      }
    }
    public string InvalidCharacters
    {
      get => _invalidCharacters;
      set
      {
        if(_invalidCharacters == value)
        {
          return;
        }
        _invalidCharacters = value;
        _changed = true;
      }
    }
  }
}
