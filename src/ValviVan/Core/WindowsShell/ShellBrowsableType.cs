namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// The editors a property marked with <see cref="ShellBrowsableAttribute"/> is browsed with.
    /// </summary>
    public enum ShellBrowsableType
    {
        ObjectEditor,
        ReadOnlyObjectEditor,
    }
}
