namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Indices of GetWindowLong / SetWindowLong (GWL_*).
    /// </summary>
    public enum WL
    {
        GWL_USERDATA = -21,
        GWL_EXSTYLE = -20,
        GWL_STYLE = -16,
        GWL_ID = -12,
        GWL_HWNDPARENT = -8,
        GWL_HINSTANCE = -6,
        GWL_WNDPROC = -4,
    }
}
