/*
 * Holds the options for automatic drawing creation in one mutable object. Every default comes from
 * a property initializer: which views to place, scaling, page layout reserves in millimetres,
 * bill-of-materials and annotation import, and output naming.
 */
namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// Otomatik teknik resim oluşturma ayarları.
    /// </summary>
    public sealed class DpAutoDrawingSettings
    {
        #region Property;

        public string Target { get; set; } = "Active";
        public bool PartsOnly { get; set; }
        public string DrawingTemplate { get; set; } = "";
        public string SheetFormat { get; set; } = "";

        public bool FrontView { get; set; } = true;
        public bool TopView { get; set; } = true;
        public bool SideView { get; set; } = true;
        public bool IsoView { get; set; } = true;
        public string FrontViewName { get; set; } = "*Front";
        public string IsoViewName { get; set; } = "*Isometric";
        public bool IsoShaded { get; set; } = true;

        public bool AutoScale { get; set; } = true;
        /// <summary>
        /// The default is a list of ratio strings separated by "; ". It runs from 10:1 (enlarged)
        /// down to 1:200.
        /// </summary>
        public string Scales { get; set; } = "10:1; 5:1; 2:1; 1:1; 1:2; 1:5; 1:10; 1:20; 1:50; 1:100; 1:200";

        public double MarginMm { get; set; } = 15;
        /// <summary>
        /// Of the two reserves, only the bottom one has a non-zero default. ReserveRightMm starts
        /// at 0.
        /// </summary>
        public double ReserveBottomMm { get; set; } = 60;
        public double ReserveRightMm { get; set; }
        public double GapMm { get; set; } = 20;
        public bool InsertBom { get; set; } = true;
        public string BomTemplate { get; set; } = "";
        public string BomType { get; set; } = "TopLevel";
        public bool Balloons { get; set; } = true;
        public bool ImportDimensions { get; set; } = true;
        public bool ImportHoleCallouts { get; set; } = true;
        public bool ImportNotes { get; set; }

        /// <summary>
        /// Uses the brace-token style seen elsewhere in DrawPress. With the default, output is
        /// named after the source file name.
        /// </summary>
        public string NameTemplate { get; set; } = "{FileName}";
        public bool Overwrite { get; set; }
        public bool CloseAfterSave { get; set; } = true;
        #endregion
    }
}
