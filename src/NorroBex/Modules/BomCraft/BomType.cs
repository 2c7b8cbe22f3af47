namespace NorroBex.Modules.BomCraft
{
    /// <summary>BOM 樹/清單結構類型。</summary>
    public enum BomType
    {
        /// <summary>完整展開所有層級。</summary>
        Indented = 0,
        /// <summary>只展開第一層。</summary>
        Flat = 1,
        /// <summary>只取零件，不取子組件。</summary>
        PartsOnly = 2,
        /// <summary>Top level only。</summary>
        TopLevel = 3,
    }
}
