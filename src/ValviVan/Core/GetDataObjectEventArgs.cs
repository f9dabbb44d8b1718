namespace ValviVan.Core
{
  using ValviVan.Core.Utilities;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Event data for building the data object of a selection; handlers can add item id lists and raw
  /// byte formats, and can turn off the shell's defaults.
  /// </summary>
  public sealed class GetDataObjectEventArgs : EventArgs, IDataObjectFormats
  {
    private readonly List<ShellItemIdList> _dataObjects;
    private readonly Dictionary<int, byte[]> _formats;

    internal GetDataObjectEventArgs(ShellFolder folder, List<ShellItem> items, IntPtr hwnd)
    {
      Folder = folder;
      Items = items;
      _dataObjects = new List<ShellItemIdList>();
      _formats = new Dictionary<int, byte[]>();
      Hwnd = hwnd;
    }

    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    /// <summary>
    /// Gets the items of the folder that are in a selection.
    /// </summary>
    public IReadOnlyList<ShellItem> Items { get; }
    /// <summary>
    /// Gets the handle window that belongs to the sender.
    /// </summary>
    public IntPtr Hwnd { get; }
    /// <summary>
    /// Gets the data objects.
    /// </summary>
    public IReadOnlyList<ShellItemIdList> DataObjects { get { return _dataObjects; } }
    /// <summary>
    /// Gets dictionary that contains the formats and bytes of the new data object.
    /// </summary>
    public IReadOnlyDictionary<int, byte[]> Formats { get { return _formats; } }
    /// <summary>
    /// If true, the default data objects provided by the shell are not used.
    /// </summary>
    public bool DontUseDefaultDataObjects { get; set; }

    /// <summary>
    /// Adds the given items as data objects.
    /// </summary>
    /// <param name="items">The items.</param>
    public void AddDataObjects(IEnumerable<IWithIdList> items)
    {
      // A null sequence is a no-op and null entries are skipped, unlike the single-item overloads,
      // which throw on null.
      if(items == null)
      {
        return;
      }
      foreach(var item in items)
      {
        if(item == null)
        {
          continue;
        }
        AddDataObject(item);
      }
    }

    /// <summary>
    /// Adds the given item as a data object.
    /// </summary>
    /// <param name="item">The item.</param>
    public void AddDataObject(IWithIdList item)
    {
      if(item == null)
      {
        throw new ArgumentNullException(nameof(item));
      }
      AddDataObject(item.IdList);
    }

    /// <summary>
    /// Adds the given item identifier list as a data object.
    /// </summary>
    /// <param name="idList">The item identifier list.</param>
    public void AddDataObject(ShellItemIdList idList)
    {
      if(idList == null)
      {
        throw new ArgumentNullException(nameof(idList));
      }
      // The first id list added fixes the parent; any later one whose Parent compares unequal with
      // != throws ArgumentException and is not added.
      if(_dataObjects.Count > 0)
      {
        if(_dataObjects[0].Parent != idList.Parent)
        {
          throw new ArgumentException(null, nameof(idList));
        }
      }
      _dataObjects.Add(idList);
    }

    /// <summary>
    /// Formats can only be set through the interface; setting the same format again replaces its
    /// bytes.
    /// </summary>
    void IDataObjectFormats.SetFormat(int format, byte[] bytes)
    {
      _formats[format] = bytes;
    }
  }

  /// <summary>
  /// DataObject stays null unless a handler assigns one.
  /// </summary>
  public sealed class GetOnDemandDataObjectEventArgs : EventArgs
  {
    internal GetOnDemandDataObjectEventArgs(ShellFolder folder, List<ShellItem> items, IntPtr hwnd)
    {
      Folder = folder;
      Items = items;
      Hwnd = hwnd;
    }

    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    /// <summary>
    /// Gets the items of the folder that are in a selection.
    /// </summary>
    public IReadOnlyList<ShellItem> Items { get; }
    /// <summary>
    /// Gets the handle window that belongs to the sender.
    /// </summary>
    public IntPtr Hwnd { get; }
    /// <summary>
    /// Gets or set the new data object.
    /// </summary>
    public OnDemandDataObject DataObject { get; set; }
  }
}
