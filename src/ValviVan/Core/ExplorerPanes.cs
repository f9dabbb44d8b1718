namespace ValviVan.Core
{
  using System;
  using System.Reflection;

  /// <summary>
  /// Provides Guids for Explorer panes.
  /// </summary>
  public static class ExplorerPanes
  {
    /// <summary>
    /// navigation pane
    /// </summary>
    public static readonly Guid NavPane = new Guid("cb316b2225f742b88a09540d23a43c2f");

    /// <summary>
    /// Commands pane
    /// </summary>
    public static readonly Guid Commands = new Guid("d9745868ca5f4a7691cdf5a129fbb076");

    /// <summary>
    /// Organize pane
    /// </summary>
    public static readonly Guid Commands_Organize = new Guid("72e81700e3ec4660bf243c3b7b648806");

    /// <summary>
    /// View pane
    /// </summary>
    public static readonly Guid Commands_View = new Guid("21f7c32deeaa439bbb5137b96fd6a943");

    /// <summary>
    /// Details pane
    /// </summary>
    public static readonly Guid DetailsPane = new Guid("43abf98b89b8472db9cee69b8229f019");

    /// <summary>
    /// Preview Pane
    /// </summary>
    public static readonly Guid PreviewPane = new Guid("893c63d145c84d17be19223be71be365");

    /// <summary>
    /// Query Pane
    /// </summary>
    public static readonly Guid QueryPane = new Guid("65bcde4f4f074f2783a71afca4df7ddd");

    /// <summary>
    /// Advanced Query Pane
    /// </summary>
    public static readonly Guid AdvQueryPane = new Guid("b4e9db8b34ba4c39b5cc16a1bd2c411c");

    /// <summary>
    /// Status Bar
    /// </summary>
    public static readonly Guid StatusBar = new Guid("65fe56ce5cfe4bc4ad8a7ae3fe7e8f7c");

    /// <summary>
    /// Ribbon
    /// </summary>
    public static readonly Guid Ribbon = new Guid("d27524a8c9f24834a106df8889fd4f37");

    /// <summary>
    /// Gets the name of the Explorer Pane.
    /// </summary>
    /// <param name="guid">The pane Guid.</param>
    /// <returns>A pane name if found, otherwise a string representation of the Guid itself.</returns>
    public static string GetName(Guid guid)
    {
      // Reflects over every public static field, so any public static Guid added to this class
      // becomes a name GetName can return.
      foreach(FieldInfo field in typeof(ExplorerPanes).GetFields(BindingFlags.Static | BindingFlags.Public))
      {
        if(field.GetValue(null).Equals(guid))
        {
          return field.Name;
        }
      }
      // No pane matched, so the caller gets the Guid's default hyphenated string instead of a
      // field name.
      return guid.ToString();
    }
  }
}
