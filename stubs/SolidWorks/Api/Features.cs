// Stand-in for the SolidWorks API (SolidWorks.Interop.sldworks): features, bodies, cut lists,
// sheet metal, mass properties, drawing sheets/views/annotations, PDF export data and Pack and Go.
namespace SolidWorks.Interop.sldworks
{
    public partial interface IFeature
    {
        string Name { get; set; }
        string GetTypeName2();
        object GetNextFeature();
        object GetFirstSubFeature();
        object GetNextSubFeature();
        object GetSpecificFeature2();
        object GetDefinition();
        bool ModifyDefinition(object Data, object TopDoc, object Component);
        bool Select2(bool Append, int Mark);
        object IsSuppressed2(int Config_opt, object Config_names);
        int GetErrorCode2(out bool IsWarning);
        ICustomPropertyManager CustomPropertyManager { get; }
    }
    public partial interface Feature : IFeature { }

    public partial interface IBodyFolder
    {
        int GetBodyCount();
        object GetBodies();
        int GetCutListType();
        bool UpdateCutList();
    }

    public partial interface IBody2
    {
        string Name { get; set; }
        bool IsSheetMetal();
        object GetFeatures();
        bool Select2(bool Append, object Data);
        string GetMaterialPropertyName(string ConfigName, out string Database);
        object MaterialPropertyValues2 { get; set; }
        bool RemoveMaterialProperty(int Config_opt, object Config_names);
    }

    public partial interface IFace2
    {
        object GetBody();
        object GetMaterialPropertyValues2(int Config_opt, object Config_names);
        bool SetMaterialPropertyValues2(object MaterialPropertyValues, int Config_opt, object Config_names);
        bool RemoveMaterialProperty2(int Config_opt, object Config_names);
    }

    public partial interface ISheetMetalFeatureData
    {
        double Thickness { get; set; }
        double BendRadius { get; set; }
        double KFactor { get; set; }
        double BendAllowance { get; set; }
        int BendAllowanceType { get; set; }
        bool UseMaterialSheetMetalParameters { get; set; }
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        CustomBendAllowance GetCustomBendAllowance();
        void SetCustomBendAllowance(object CustomBendAllowanceData);
        void GetUseGaugeTable(out bool UseGaugeTable, out string GaugeTablePath);
        void SetUseGaugeTable(bool UseGaugeTable, string GaugeTablePath);
        bool SetOverrideDefaultParameter2(int Param, bool Override);
    }

    public partial interface ICustomBendAllowance
    {
        int Type { get; set; }
        double KFactor { get; set; }
        double BendAllowance { get; set; }
        double BendDeduction { get; set; }
    }
    public partial interface CustomBendAllowance : ICustomBendAllowance { }

    public partial interface IMassProperty
    {
        bool UseSystemUnits { get; set; }
        bool AddBodies(object BodyArray);
        double Mass { get; }
        double Volume { get; }
    }

    public partial interface ISheet
    {
        string GetName();
        string GetTemplateName();
        object GetProperties2();
        /// <summary>
        /// Returns void in this stub. In the interop, ISheet.GetSize also returns the sheet's paper
        /// size as an int (swDwgPaperSizes_e).
        /// </summary>
        void GetSize(ref double Width, ref double Height);
        int ReloadTemplate(bool KeepModifications);
        bool SetScale(double Numerator, double Denominator, bool FirstAngle, bool AutoScale);
        string CustomPropertyView { get; set; }
    }

    public partial interface IView
    {
        string Name { get; set; }
        string GetName2();
        object GetNextView();
        object GetAnnotations();
        object GetOutline();
        object Position { get; set; }
        string GetReferencedModelName();
        object ReferencedDocument { get; }
        string ReferencedConfiguration { get; set; }
        bool SetDisplayMode4(bool UseParent, int Mode, bool Facetted, bool Edges, bool ShowHidden);
        object InsertBomTable4(bool UseAnchorPoint, double X, double Y, int AnchorType, int BomType, string Configuration, string TableTemplate, bool Hidden, int IndentedNumberingType, bool DetailedCutList);
    }

    public partial interface IAnnotation
    {
        int GetType();
        string GetName();
        bool IsDangling();
    }

    public partial interface IAutoBalloonOptions
    {
        int Layout { get; set; }
        bool IgnoreMultiple { get; set; }
    }

    public partial interface ISketchPicture
    {
        bool SetSize(double Width, double Height, bool KeepAspectRatio);
        bool SetOrigin(double X, double Y);
        object GetFeature();
    }

    public partial interface IExportPdfData
    {
        bool ExportAs3D { get; set; }
        bool ViewPdfAfterSaving { get; set; }
        bool SetSheets(int WhichSheets, object Sheets);
    }

    public partial interface IPackAndGo
    {
        bool IncludeDrawings { get; set; }
        bool IncludeSuppressed { get; set; }
        bool IncludeToolboxComponents { get; set; }
        bool IncludeSimulationResults { get; set; }
        bool FlattenToSingleFolder { get; set; }
        string AddPrefix { get; set; }
        string AddSuffix { get; set; }
        bool SetSaveToName(bool SaveToOneFolder, string FolderName);
        bool GetDocumentNames(out object Names);
        bool GetDocumentSaveToNames(out object SaveToNames, out object Statuses);
        bool SetDocumentSaveToNames(object SaveToNames);
    }
    public partial interface PackAndGo : IPackAndGo { }
}
