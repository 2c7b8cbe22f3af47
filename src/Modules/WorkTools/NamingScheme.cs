namespace NorroBex.Modules.WorkTools
{
    /// <summary>Numaralandırma şeması: şablon + sayaç anahtarı; {Seq} sayaçtan gelir.</summary>
    public sealed class NamingScheme
    {
        public string Name { get; set; } = "";
        public string Template { get; set; } = "{Seq:00000}";
        public string CounterKey { get; set; } = "";
        public string TargetFolder { get; set; } = "";
        public string Description { get; set; } = "";
        public long Start { get; set; } = 1;
        public long Step { get; set; } = 1;
        public bool SkipExisting { get; set; } = true;
    }
}
