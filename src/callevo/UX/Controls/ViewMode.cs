namespace callevo.UX.Controls
{
    /// <summary>
    /// View mode determines how List-based items are rendered.
    /// </summary>
    public enum ViewMode
    {
        /// <summary>Traditional single-column list view</summary>
        List,
        /// <summary>Responsive multi-column grid/WrapPanel with card-like cells</summary>
        Grid,
        /// <summary>Large cover art placeholders with album artist info focus</summary>
        Card,
        /// <summary>Minimal compact variant using smaller cells</summary>
        Compact
    }
}
