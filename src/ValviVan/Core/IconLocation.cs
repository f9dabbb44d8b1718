namespace ValviVan.Core
{
  using ValviVan.Core.Utilities;

  /// <summary>
  /// Represents a concrete file icon location.
  /// </summary>
  public class IconLocation
  {
    /// <summary>
    /// Gets or sets the location of the icon.
    /// </summary>
    public virtual string Location { get; set; }
    /// <summary>
    /// Gets or sets the index of the icon.
    /// </summary>
    public virtual int Index { get; set; }
    /// <summary>
    /// Gets or sets the options.
    /// </summary>
    public virtual WindowsShell.GILOUT Options { get; set; }

    internal bool IsValid
    {
      get
      {
        // Null, empty or whitespace-only locations are invalid.
        return !string.IsNullOrWhiteSpace(Location);
      }
    }

    internal void Normalize()
    {
      // The "*" location gets per-class, not-a-file-name and no-shield flags OR'd in, keeping any
      // options already set.
      if(Location.EqualsIgnoreCase("*", false))
      {
        Options |= WindowsShell.GILOUT.GIL_PERCLASS | WindowsShell.GILOUT.GIL_NOTFILENAME
                   | WindowsShell.GILOUT.GIL_FORCENOSHIELD;
      }
    }
  }
}
