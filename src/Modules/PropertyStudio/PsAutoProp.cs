namespace NorroBex.Modules.PropertyStudio
{
    /// <summary>
    /// Belge kaydedilirken otomatik dolan özellik kuralı. Ada göre tek kayıt;
    /// aynı ada gelen yeni kural ezer. Değer <see cref="PsTemplate"/> ile çözülür,
    /// her zaman metin olarak yazılır (bağlamdan türetilmiş değer olduğu için).
    /// </summary>
    public sealed class PsAutoProp
    {
        /// <summary>Özellik adı — kaydı tanımlayan anahtar.</summary>
        public string Name { get; set; } = "";

        /// <summary>Şablon metni; {FilePath}, {Material:...}, {On:özellik} gibi yer tutucular.</summary>
        public string Template { get; set; } = "";

        /// <summary>"File" → dosyaya; "Drawing" → önce çizimdeki aynı ada bakılır,
        /// yoksa modele; özellik içinde gömülüyse öz alınır.</summary>
        public string Scope { get; set; } = "File";

        /// <summary>"IfEmpty" → yalnız değer yoksa doldur; "Always" → her kaydedişte yaz.</summary>
        public string Mode { get; set; } = "IfEmpty";

        /// <summary>Kural açık mı; yeni kural varsayılan olarak açık.</summary>
        public bool Enabled { get; set; } = true;
    }
}
