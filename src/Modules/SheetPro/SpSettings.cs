/*
 * Holds the persisted SheetPro settings plus two list entry types, stock bars and sheet sizes.
 * Load reads the object from the product's settings location and passes it through Ensure, which
 * fills empty stock and sheet lists with defaults, and Save writes it back under the same product
 * and name. Helper members turn settings into engine inputs: CutStocks and CutOptions for bar
 * cutting, PackOptions and SheetsFor for nesting, FlatOptionsMask and FlatExtension for
 * flat-pattern export, and Num for number formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>
    /// One stock bar entry; CutStocks copies it into a CutStock, drops entries with Length zero or
    /// below and turns a null Group into "".
    /// </summary>
    public sealed class SpStock
    {
        public string Name { get; set; } = "";
        public double Length { get; set; } = 6000;
        public int Available { get; set; }
        public double Cost { get; set; }
        public string Group { get; set; } = "";
    }

    /// <summary>
    /// One sheet size entry for nesting; SheetsFor skips it when width or height is not positive,
    /// and otherwise uses it only when Material and Thickness match.
    /// </summary>
    public sealed class SpSheet
    {
        public string Name { get; set; } = "";
        public double Width { get; set; } = 3000;
        public double Height { get; set; } = 1500;
        public string Material { get; set; } = "";     // boş = her parça
        public string Thickness { get; set; } = "";    // boş = her parça
        public int Available { get; set; }
    }

    /// <summary>SheetPro ayar deposu.</summary>
    public sealed class SpSettings
    {
        public const string SettingsProduct = "NorroBex";
        public const string SettingsName = "SheetPro";
        public int Version { get; set; } = 1;

        // --- Genel ---
        public int Decimals { get; set; } = 2;
        /// <summary>
        /// Chosen by UI language when the object is constructed: a comma for Turkish and a period
        /// otherwise. The same check picks the suffix template and the stock-size property name
        /// below.
        /// </summary>
        public string DecimalSeparator { get; set; } = L.IsTurkish ? "," : ".";
        /// <summary>
        /// SpScan uses this both to leave Toolbox components out of a built assembly tree and to
        /// skip Toolbox parts during Run.
        /// </summary>
        public bool SkipToolbox { get; set; } = true;
        public string MaterialProperty { get; set; } = "";
        /// <summary>
        /// Auto check-out is read by SpScan.EnsureWritable; check-in after save and its comment are
        /// read by SpScan.Save.
        /// </summary>
        public bool PdmAutoCheckOut { get; set; } = true;
        public bool PdmCheckInAfter { get; set; }
        public string PdmCheckInComment { get; set; } = "SheetPro";
        /// <summary>
        /// Both BOM flags are passed into the assembly tree options in SpScan.FromModel when no
        /// tree is supplied.
        /// </summary>
        public bool RespectBomSettings { get; set; } = true;
        public bool IncludeExcludedFromBom { get; set; }

        // --- Desen ---
        public string FlatFormat { get; set; } = "DXF";        // DXF | DWG
        public string FlatOutputFolder { get; set; } = "";
        public string FlatFileNameTemplate { get; set; } = "{FileName}{ConfigSuffix}{BodySuffix}";
        public bool FlatAppendSuffix { get; set; }
        public string FlatSuffixTemplate { get; set; } = L.IsTurkish ? "_{Thickness}mm_{Qty}AD" : "_{Thickness}mm_{Qty}pcs";
        public string FlatFolderTemplate { get; set; } = "{Thickness}mm";
        public bool FlatHiddenEdges { get; set; }
        public bool FlatIncludeSubfolders { get; set; } = true;
        public bool FlatMultiplyQty { get; set; } = true;
        public bool FlatWriteReport { get; set; } = true;
        public bool FlatWriteManifest { get; set; } = true;
        public bool FlatOpenFolder { get; set; } = true;

        // --- Flat-pattern creation ---
        public bool FlatBendLines { get; set; } = true;
        public bool FlatMergeCoplanar { get; set; } = true;
        public bool FlatLibraryFeatures { get; set; } = true;
        public bool FlatFormingTools { get; set; } = true;
        public bool FlatSketches { get; set; }
        public bool FlatBoundingBox { get; set; }
        public bool FlatAllConfigsForPart { get; set; }
        public bool FlatFolderAllConfigs { get; set; }

        public bool VarsDisableGaugeTable { get; set; }
        public bool VarsDisableMaterialParams { get; set; } = true;
        public string VarsMaterialDatabase { get; set; } = "SOLIDWORKS Materials";

        // --- View ---
        public bool ReportThumbnails { get; set; } = true;
        public int ThumbnailSize { get; set; } = 96;

        public bool ReportMeasureFromDxf { get; set; } = true;

        public string PropFlatLength { get; set; } = "Bounding Box Length";
        public string PropFlatWidth { get; set; } = "Bounding Box Width";
        public string PropBends { get; set; } = "Bends";
        public string PropCutOuter { get; set; } = "Cutting Length-Outer";
        public string PropCutInner { get; set; } = "Cutting Length-Inner";

        // --- Cut list ---
        public string CutDescProp { get; set; } = "Description";
        public string CutLengthProp { get; set; } = "LENGTH";
        public string CutAngle1Prop { get; set; } = "ANGLE1";
        public string CutAngle2Prop { get; set; } = "ANGLE2";
        public string CutMaterialProp { get; set; } = "MATERIAL";
        public string CutGroupTemplate { get; set; } = "{Description}";
        public int CutLengthDecimals { get; set; } = 1;

        // --- Yerleşim ---
        public double Kerf { get; set; } = 3.0;
        public double Trim { get; set; } = 10.0;
        public double MinRemnant { get; set; } = 500.0;
        public List<SpStock> Stocks { get; set; } = new List<SpStock>();

        // --- Part BBox ---
        public bool BBoxWriteProps { get; set; } = true;
        public string BBoxSource { get; set; } = "Body";
        public string BBoxSizeProp { get; set; } = L.IsTurkish ? "Ham Ölçü" : "Stock Size";
        public string BBoxTemplate { get; set; } = "{L} x {W} x {T}";
        public string BBoxPropL { get; set; } = "";
        public string BBoxPropW { get; set; } = "";
        public string BBoxPropT { get; set; } = "";
        public string BBoxUnit { get; set; } = "mm";
        public int BBoxDecimals { get; set; } = 1;
        public bool BBoxRoundUp { get; set; }
        public bool BBoxIncludeHidden { get; set; }
        public bool BBoxIncludeSurfaces { get; set; }
        public string BBoxScope { get; set; } = "Config";
        public string BBoxFeaturePropL { get; set; } = "Total Bounding Box Length";
        public string BBoxFeaturePropW { get; set; } = "Total Bounding Box Width";
        public string BBoxFeaturePropT { get; set; } = "Total Bounding Box Thickness";

        public bool BBoxInsertFeature { get; set; }

        // --- Nesting ---
        public double NestSpacing { get; set; } = 10.0;
        public double NestMargin { get; set; } = 10.0;
        public bool NestRotate { get; set; } = true;
        public bool NestSheetOutline { get; set; } = true;
        public bool NestLabels { get; set; } = true;
        public double NestLabelHeight { get; set; } = 10.0;
        public string NestFileTemplate { get; set; } = "{Material}_{Thickness}mm_{Sheet:00}";

        public List<SpSheet> Sheets { get; set; } = new List<SpSheet>();

        /// <summary>
        /// The loaded object goes through Ensure, so callers get non-empty Stocks and Sheets lists.
        /// </summary>
        public static SpSettings Load()
            => Ensure(SettingsStore.Load<SpSettings>(SettingsLocation.Resolve(SettingsProduct), SettingsName));

        public void Save() => SettingsStore.Save(SettingsLocation.Resolve(SettingsProduct), SettingsName, this);

        /// <summary>
        /// Ensure changes and returns the same instance; an empty saved list counts as missing, so
        /// an empty stock or sheet list does not survive a load.
        /// </summary>
        public static SpSettings Ensure(SpSettings s)
        {
            if (s.Stocks == null || s.Stocks.Count == 0)
                s.Stocks = new List<SpStock> { new SpStock { Name = "6 m", Length = 6000 } };
            if (s.Sheets == null || s.Sheets.Count == 0)
                s.Sheets = new List<SpSheet>
                {
                    new SpSheet { Name = "3000x1500", Width = 3000, Height = 1500 },
                    new SpSheet { Name = "2500x1250", Width = 2500, Height = 1250 }
                };
            return s;
        }

        /// <summary>Desen bayraklarının bit kümesi.</summary>
        public int FlatOptionsMask()
        {
            // Bit 1 is set unconditionally, and each enabled flag ORs in its own bit. With the
            // defaults (bend lines, merge coplanar, library features and forming tools on, the
            // rest off) the mask is 1+4+16+32+64 = 117.
            int o = 1;
            if (FlatHiddenEdges) o |= 2;
            if (FlatBendLines) o |= 4;
            if (FlatSketches) o |= 8;
            if (FlatMergeCoplanar) o |= 16;
            if (FlatLibraryFeatures) o |= 32;
            if (FlatFormingTools) o |= 64;
            if (FlatBoundingBox) o |= 0x800;
            return o;
        }

        /// <summary>
        /// FlatFormat is compared without regard to case; null or any value other than DWG yields
        /// ".dxf".
        /// </summary>
        public string FlatExtension => ((FlatFormat ?? "DXF").ToUpperInvariant() == "DWG") ? ".dwg" : ".dxf";

        /// <summary>
        /// A null Stocks list yields an empty result rather than an exception.
        /// </summary>
        internal List<CutStock> CutStocks()
            => (Stocks ?? new List<SpStock>())
                .Where(s => s.Length > 0)
                .Select(s => new CutStock { Name = s.Name, Length = s.Length, Available = s.Available, Cost = s.Cost, Group = s.Group ?? "" })
                .ToList();

        internal CutOptions CutOptions() => new CutOptions { Kerf = Kerf, Trim = Trim, MinRemnant = MinRemnant };

        internal PackOptions PackOptions() => new PackOptions
        {
            Spacing = NestSpacing,
            Margin = NestMargin,
            AllowRotate = NestRotate,
        };

        /// <summary>Malzeme ve kalınlığa uyan levhalar; boş malzeme/kalınlık her parçaya uyar.</summary>
        internal IEnumerable<PackSheet> SheetsFor(string material, double thickness)
        {
            // Entries are checked for size, then material, then thickness. Because the method uses
            // yield, Sheets is read only when the caller enumerates the result.
            foreach (var m in Sheets ?? new List<SpSheet>())
            {
                if (m.Width <= 0 || m.Height <= 0) continue;
                // The material comparison trims both sides and ignores case, and a null part
                // material counts as "", so such a part matches only sheets with a blank Material.
                if (!string.IsNullOrWhiteSpace(m.Material)
                    && !string.Equals(m.Material.Trim(), (material ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                // Thickness is parsed from text and compared with a 0.001 tolerance: a sheet set
                // to "2" accepts a part at 2.0005 but not at 2.002. A Thickness that does not
                // parse leaves the sheet in the result.
                if (!string.IsNullOrWhiteSpace(m.Thickness)
                    && Engine.SpNum.TryParse(m.Thickness, out double th)
                    && Math.Abs(th - thickness) > 0.001)
                    continue;
                // A blank Name is replaced by width and height formatted with 2 decimals and "."
                // and joined by "x", regardless of the Decimals and DecimalSeparator settings.
                yield return new PackSheet
                {
                    Name = string.IsNullOrWhiteSpace(m.Name) ? Engine.SpNum.Format(m.Width, 2, ".") + "x" + Engine.SpNum.Format(m.Height, 2, ".") : m.Name,
                    Width = m.Width, Height = m.Height, Available = m.Available
                };
            }
        }

        /// <summary>Ayarlardaki ondalık basamak ve ayırıcı ile sayı biçimlendirme.</summary>
        public string Num(double v) => Engine.SpNum.Format(v, Decimals, DecimalSeparator);
    }
}
