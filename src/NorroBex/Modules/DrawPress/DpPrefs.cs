/*
 * Holds plain settings objects for batch conversion, per-format export options, and merging
 * drawings into grouped PDF files. Defaults come from property initializers. DpConvertSettings
 * carries an ordered list of DpFormatRule. DpMergeSettings carries lists of DpRouteGroup and
 * DpRequiredField. All of these lists start empty rather than null. Several defaults depend on
 * L.IsTurkish, read when each instance is constructed, so an object keeps the language that was
 * active then. DpFormatRule is the only type here with a copy method.
 */
using System.Collections.Generic;
using Sofa.Core.Localization;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// Toplu dönüştürmede tek bir çıktı biçimi kuralı.
    /// </summary>
    public sealed class DpFormatRule
    {
        #region Property;

        public bool Enabled { get; set; } = true;
        public string Format { get; set; } = "Pdf";
        public bool Parts { get; set; } = true;
        public bool Assemblies { get; set; } = true;
        public bool Drawings { get; set; } = true;
        /// <summary>
        /// Paired with Folder, whose default "{Format}" names the subfolder after the output format
        /// token.
        /// </summary>
        public string FolderMode { get; set; } = "Subfolder";
        public string Folder { get; set; } = "{Format}";
        public string NameTemplate { get; set; } = "{FileName}";
        public bool PerSheet { get; set; }
        public bool AllConfigs { get; set; }
        #endregion

        /// <summary>
        /// MemberwiseClone copies every property. All of them are strings or bools, so changing the
        /// clone never affects the original rule.
        /// </summary>
        public DpFormatRule Clone() { return (DpFormatRule)this.MemberwiseClone(); }
    }

    /// <summary>
    /// Dışa aktarma seçenekleri.
    /// </summary>
    public sealed class DpExportPrefs
    {
        /// <summary>
        /// Left at 0 by default, while every other numeric option here has an explicit initial
        /// value.
        /// </summary>
        public int ImageDpi { get; set; }
        public int StepAp { get; set; } = 214;
        /// <summary>
        /// ParasolidVersion and DxfVersion share the default −1.
        /// </summary>
        public int ParasolidVersion { get; set; } = -1;
        public bool StlBinary { get; set; } = true;
        public int StlQuality { get; set; } = 2;
        public bool StlSingleFile { get; set; } = true;
        public bool IgesSingleFile { get; set; } = true;
        public int DxfVersion { get; set; } = -1;
        public bool PdfEmbedFonts { get; set; } = true;
        public bool PdfHighQuality { get; set; } = true;
        public bool PdfInColor { get; set; } = true;
    }

    /// <summary>
    /// Toplu dönüştürme ayarları.
    /// </summary>
    public sealed class DpConvertSettings
    {
        #region Property;

        /// <summary>
        /// A string mode, like most choices in these settings.
        /// </summary>
        public string Source { get; set; } = "ActiveWithComponents";

        public bool IncludeDrawings { get; set; } = true;
        public bool IncludeModels { get; set; } = true;
        public bool Recursive { get; set; } = true;

        public string LastFolder { get; set; } = "";
        public string FixedRoot { get; set; } = "";
        /// <summary>
        /// A string mode here, unlike the bool Overwrite of DpAutoDrawingSettings.
        /// </summary>
        public string Overwrite { get; set; } = "Overwrite";
        public bool SkipToolbox { get; set; } = true;
        public bool PropFromModel { get; set; } = true;
        public bool SaveReport { get; set; }

        /// <summary>
        /// Starts empty, so no output format is defined until rules are added.
        /// </summary>
        public List<DpFormatRule> Rules { get; set; } = new List<DpFormatRule>();
        public bool StampPdf { get; set; }
        #endregion
    }

    /// <summary>
    /// Birleştirmede bir rota grubu.
    /// </summary>
    public sealed class DpRouteGroup
    {
        public string Name { get; set; } = "";
        public string Values { get; set; } = "";
        public string FileTemplate { get; set; } = "";
        /// <summary>
        /// Defaults to 0 for every new group.
        /// </summary>
        public int Order { get; set; }
    }

    public sealed class DpRequiredField
    {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// Defaults to "Any", matching the string-mode style of PropertySource.
        /// </summary>
        public string Source { get; set; } = "Any";
    }

    public sealed class DpMergeSettings
    {
        #region Property;

        // 1) gruplama özelliği
        public string GroupProperty { get; set; } = L.IsTurkish ? "Rota" : "Route";
        public string PropertySource { get; set; } = "ModelThenDrawing";
        /// <summary>
        /// The default is a string of five punctuation characters.
        /// </summary>
        public string Separators { get; set; } = "/;,+|";
        public string MultiValueMode { get; set; } = "Each";
        public string CombinedJoiner { get; set; } = " + ";

        // 2) gruplar
        public List<DpRouteGroup> Groups { get; set; } = new List<DpRouteGroup>();
        public string UnmatchedMode { get; set; } = "Other";
        /// <summary>
        /// Localized like the grouping property name, and fixed when the instance is created.
        /// </summary>
        public string OtherGroupName { get; set; } = L.IsTurkish ? "Diğer" : "Other";

        // 3) hangi parçalar hangi sırayla
        public string Order { get; set; } = "Level";
        public string OrderProperty { get; set; } = "";
        public bool IncludeTopAssembly { get; set; } = true;
        public bool IncludeSubAssemblies { get; set; } = true;
        public bool SkipToolbox { get; set; } = true;

        public bool UseSameNameDrawings { get; set; } = true;
        public string SearchFolder { get; set; } = "";
        public bool SearchRecursive { get; set; } = true;

        // 4) çıktı
        public string OutputMode { get; set; } = "PerGroup";
        /// <summary>
        /// GroupFileTemplate and SingleFileTemplate use brace tokens: {AsmName} and {Group}, or
        /// {AsmName} alone.
        /// </summary>
        public string GroupFileTemplate { get; set; } = "{AsmName}-{Group}";
        public string SingleFileTemplate { get; set; } = "{AsmName}";
        public string OutputFolderMode { get; set; } = "NextToAssembly";
        public string OutputFolder { get; set; } = "PDF";
        public string IndividualSubfolder { get; set; } = "_drawings";

        // 5) yer imleri ve içindekiler
        public bool Bookmarks { get; set; } = true;
        /// <summary>
        /// Combines two tokens, {LevelNo} and {FileName}, separated by a space.
        /// </summary>
        public string BookmarkTemplate { get; set; } = "{LevelNo} {FileName}";
        public bool TocPage { get; set; } = true;

        // 6) kapak
        public string CoverTitle { get; set; } = "{AsmName}";
        public string CoverSubtitle { get; set; } = "{Group}";

        // 7) zorunlu antet alanları
        public List<DpRequiredField> RequiredFields { get; set; } = new List<DpRequiredField>();
        public string MissingAction { get; set; } = "Report";
        /// <summary>
        /// The default is "-" and "?" separated by "; ", the same list style as the scale list in
        /// DpAutoDrawingSettings.
        /// </summary>
        public string EmptyMarkers { get; set; } = "-; ?";
        /// <summary>
        /// The localized text carries a {Missing} token, and the language is chosen per instance.
        /// </summary>
        public string FlagText { get; set; } = L.IsTurkish ? "EKSİK ANTET BİLGİSİ: {Missing}" : "MISSING TITLE BLOCK DATA: {Missing}";

        public bool SaveFieldReport { get; set; } = true;
        public bool VerifyDrawingReference { get; set; }
        public bool KeepIndividualPdfs { get; set; }
        public bool CoverPage { get; set; }
        public bool StampPdf { get; set; }
        #endregion
    }
}
