namespace NorroBex.Modules.WorkTools
{
    /// Arama tablosunun bir satırı; V[i] = i. arama özelliğinin değeri.
    internal sealed class SearchRow
    {
        public IndexEntry Entry { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Folder { get; set; }
        public string Modified { get; set; }
        public string[] V { get; set; }
    }
}
