/*
 * Lets a handler adjust drag-and-drop parameters for a folder. Each setter sets the internal
 * _changed flag only when it receives a value different from the current one, so the caller can
 * see whether anything was altered.
 */
namespace ValviVan.Core
{
  using System;

  public sealed class GetDragDropParametersEventArgs : EventArgs
  {
    private bool _streamsAreRealized;
    private int _bufferSize;
    internal bool _changed;

    internal GetDragDropParametersEventArgs(ShellFolder folder, DragDropTargetEventType type)
    {
      Folder = folder;
      Type = type;
    }

    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    public DragDropTargetEventType Type { get; }
    public bool StreamsAreRealized
    {
      get => _streamsAreRealized;
      set
      {
        // Assigning the current value returns early and leaves _changed untouched.
        if(_streamsAreRealized == value)
        {
          return;
        }
        _streamsAreRealized = value;
        _changed = true;
      }
    }
    public int BufferSize
    {
      get => _bufferSize;
      set
      {
        if(_bufferSize == value)
        {
          return;
        }
        _bufferSize = value;
        _changed = true;
      }
    }
  }
}
