/*
 * Lets handlers edit a folder's column list in place. Columns are marked new, deleted or changed
 * rather than rebuilt, and the internal HasChanged and Reset properties summarize those marks for
 * the caller. The list given to the constructor is kept and changed directly.
 */
namespace ValviVan.Core
{
  using ValviVan.Core.WindowsPropertySystem;
  using System;
  using System.Collections.Generic;
  using System.Linq;

  public sealed class ManageColumnsEventArgs : EventArgs
  {
    private readonly List<ShellColumn> _columns;

    internal ManageColumnsEventArgs(ManageColumnsEventType type, ShellFolder folder, List<ShellColumn> columns)
    {
      Type = type;
      Folder = folder;
      _columns = columns;
    }

    internal bool HasChanged
    {
      get
      {
        return _columns.Any(c => c.IsDeleted || c.HasChanged || c.IsNew);
      }
    }

    /// <summary>
    /// True only for additions or deletions; a change of width or name alone makes HasChanged true
    /// but leaves Reset false.
    /// </summary>
    internal bool Reset
    {
      get
      {
        return _columns.Any(c => c.IsDeleted || c.IsNew);
      }
    }

    public ManageColumnsEventType Type { get; }
    /// <summary>
    /// Gets the folder.
    /// </summary>
    public ShellFolder Folder { get; }
    public IReadOnlyList<ShellColumn> Columns
    {
      get { return _columns; }
    }
    public int HResult { get; set; }

    public ShellColumn GetColumn(PropertyKey key)
    {
      // Matches by property key and returns the first match, or null if none.
      return _columns.FirstOrDefault(c => c.PropertyKey == key);
    }

    public void SetVisibleColumn(ShellColumn column)
    {
      if(column == null)
      {
        throw new ArgumentNullException(nameof(column));
      }
      // For a known key, the existing column takes the new widths, state and name and is
      // undeleted, while the passed column is not added. For an unknown key, the passed column is
      // added and marked new.
      ShellColumn existing = GetColumn(column.PropertyKey);
      if(existing != null)
      {
        existing.IsDeleted = false;
        existing.DefaultWidth = column.DefaultWidth;
        existing.IdealWidth = column.IdealWidth;
        existing.State = column.State;
        existing.Width = column.Width;
        existing.Name = column.Name;
        column.IsDeleted = false;
        column.IsNew = false;
      }
      else
      {
        column.IsNew = true;
        column.IsDeleted = false;
        column.HasChanged = false;
        _columns.Add(column);
      }
    }

    public bool RemoveVisibleColumn(PropertyKey key)
    {
      ShellColumn existing = GetColumn(key);
      if(existing == null)
      {
        return false;
      }
      // A column added during this event and then removed is not flagged deleted, so the two
      // cancel out, and it leaves the list; a pre-existing one is flagged and stays in the list,
      // where HasChanged and Reset find it.
      if(existing.IsNew)
      {
        existing.IsDeleted = false;
      }
      else
      {
        existing.IsDeleted = true;
      }
      existing.HasChanged = false;
      existing.IsNew = false;
      // A pre-existing column returns true and stays in the list marked deleted; a new column
      // returns the result of removing it from the list.
      return existing.IsDeleted || _columns.Remove(existing);
    }
  }
}
