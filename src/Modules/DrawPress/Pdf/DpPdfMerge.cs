using System.Collections.Generic;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// Birleştirilecek tek PDF: dosya, yer imi/içindekiler başlığı ve grup (bölüm) adı.
    /// </summary>
    internal sealed class DpPdfEntry
    {
        public string Pdf;
        public string Title;
        public string Section;
    }

    /// <summary>
    /// Birleştirme seçenekleri: kapak, içindekiler, yer imleri.
    /// </summary>
    internal sealed class DpPdfMergeOptions
    {
        public bool CoverPage;
        public bool TocPage;
        public bool Bookmarks = true;
        public string CoverTitle;
        public string CoverSubtitle;
        public List<string> CoverLines = new List<string>();
        public string TocTitle;
        public string FontName = "Arial";
    }

    /// <summary>
    /// Birleştirme sonucu: açılamayan dosyalar, her girdinin başlangıç sayfası (1 tabanlı), sayılar.
    /// </summary>
    internal sealed class DpPdfMergeResult
    {
        public readonly List<(string Pdf, string Error)> Errors = new List<(string Pdf, string Error)>();
        public readonly Dictionary<DpPdfEntry, int> StartPages = new Dictionary<DpPdfEntry, int>();
        public int Merged;
        public int Pages;
    }
}
