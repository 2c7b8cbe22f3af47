// Stand-in for the SolidWorks API (SolidWorks.Interop.sldworks): documents (model, part, assembly,
// drawing), their extension, configurations, components, custom properties and selection.
namespace SolidWorks.Interop.sldworks
{
    public partial interface IModelDoc2
    {
        /// <summary>swDocumentTypes_e as int (hides object.GetType, as in the interop assembly).</summary>
        int GetType();
        string GetPathName();
        string GetTitle();
        IModelDocExtension Extension { get; }
        object SelectionManager { get; }
        ISketchManager SketchManager { get; }
        bool Visible { get; set; }

        object GetActiveConfiguration();
        object GetConfigurationNames();
        object GetConfigurationByName(string Name);
        bool ShowConfiguration2(string ConfigurationName);
        object FirstFeature();
        object GetNext();

        bool Save3(int Options, ref int Errors, ref int Warnings);
        int ReloadOrReplace(bool ReadOnly, string ReplaceFileName, bool DiscardChanges);
        bool IsOpenedReadOnly();
        bool GetSaveFlag();
        void SetSaveFlag();
        bool EditRebuild3();
        bool ForceRebuild3(bool TopOnly);
        void GraphicsRedraw2();
        void ViewZoomtofit2();
        void ClearSelection2(bool All);
        void EditDelete();
    }

    public partial interface IModelDocExtension
    {
        /// <summary>Indexed property CustomPropertyManager(ConfigName); "" is the file-level manager.</summary>
        IndexedProperty<string, ICustomPropertyManager> CustomPropertyManager { get; }
        ICustomPropertyManager get_CustomPropertyManager(string ConfigName);

        bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings);
        int GetUserPreferenceInteger(int UserPreferenceValue, int UserPreferenceOption);
        string GetUserPreferenceString(int UserPreferenceValue, int UserPreferenceOption);
        bool LoadDraftingStandard(string FilePath);
        /// <summary>swToolBoxPartType_e.</summary>
        int ToolboxPartType { get; set; }
        bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption);

        object GetMaterialPropertyValues(int Config_opt, object Config_names);
        bool SetMaterialPropertyValues(object MaterialPropertyValues, int Config_opt, object Config_names);
        bool RemoveMaterialProperty(int Config_opt, object Config_names);

        IMassProperty CreateMassProperty();
        PackAndGo GetPackAndGo();
        object SavePackAndGo(PackAndGo PackAndGo);
        int RenameDocument(string NewName);
        int GetWhatsWrongCount();
        bool GetWhatsWrong(out object Features, out object ErrorCodes, out object WarningOrErrors);
    }

    public partial interface IPartDoc
    {
        object GetBodies2(int BodyType, bool BVisibleOnly);
        bool IsWeldment();
        object FeatureByName(string Name);
        string GetMaterialPropertyName2(string ConfigName, out string Database);
        void SetMaterialPropertyName2(string ConfigName, string Database, string Name);
        bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile, object Alignment, bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object Views);
    }

    public partial interface IAssemblyDoc
    {
        IComponent2 AddComponent5(string CompName, int ConfigOption, string NewConfigName, bool UseConfigForPartReferences, string ExistingConfigName, double X, double Y, double Z);
        object GetComponents(bool ToplevelOnly);
        bool ReplaceComponents2(string FileName, string ConfigName, bool ReplaceAllInstance, int UseConfigChoice, bool ReAttachMates);
        bool ResolveAllLightWeightComponents(bool WarnUser);
    }

    public partial interface IDrawingDoc
    {
        object GetViews();
        object GetFirstView();
        object GetSheetNames();
        object GetCurrentSheet();
        bool ActivateSheet(string Name);
        ISheet get_Sheet(string Name);
        void EditSheet();
        void EditTemplate();
        bool SetupSheet5(string Name, int PaperSize, int TemplateIn, double Scale1, double Scale2, bool FirstAngle, string TemplateName, double Width, double Height, string PropertyViewName, bool RemoveModifiedNotes);
        IView CreateDrawViewFromModelView3(string ModelName, string ViewName, double LocX, double LocY, double LocZ);
        IView CreateUnfoldedViewAt3(double X, double Y, double Z, bool NotAligned);
        object InsertModelAnnotations3(int Option, int Types, bool AllViews, bool DuplicateDims, bool HiddenFeatureDims, bool UsePlacementInSketch);
        IAutoBalloonOptions CreateAutoBalloonOptions();
        object AutoBalloon5(IAutoBalloonOptions BalloonOptions);
    }

    public delegate int DPartDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DPartDocEvents_FileSaveAsNotify2EventHandler(string FileName);
    public delegate int DPartDocEvents_FileSavePostNotifyEventHandler(int saveType, string FileName);
    public delegate int DPartDocEvents_DestroyNotify2EventHandler(int DestroyType);
    public delegate int DAssemblyDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DAssemblyDocEvents_FileSaveAsNotify2EventHandler(string FileName);
    public delegate int DAssemblyDocEvents_FileSavePostNotifyEventHandler(int saveType, string FileName);
    public delegate int DAssemblyDocEvents_DestroyNotify2EventHandler(int DestroyType);
    public delegate int DDrawingDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DDrawingDocEvents_FileSaveAsNotify2EventHandler(string FileName);
    public delegate int DDrawingDocEvents_FileSavePostNotifyEventHandler(int saveType, string FileName);
    public delegate int DDrawingDocEvents_DestroyNotify2EventHandler(int DestroyType);

    public partial interface DPartDocEvents_Event
    {
        /// <summary>
        /// Only four part document events are declared here. The interop's part event interface has
        /// many more, such as RegenNotify and ActiveConfigChangeNotify, which this stub cannot
        /// raise or subscribe.
        /// </summary>
        event DPartDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        event DPartDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
        event DPartDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
        event DPartDocEvents_DestroyNotify2EventHandler DestroyNotify2;
    }

    public partial interface DAssemblyDocEvents_Event
    {
        event DAssemblyDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        event DAssemblyDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
        event DAssemblyDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
        event DAssemblyDocEvents_DestroyNotify2EventHandler DestroyNotify2;
    }

    public partial interface DDrawingDocEvents_Event
    {
        event DDrawingDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        event DDrawingDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
        event DDrawingDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
        event DDrawingDocEvents_DestroyNotify2EventHandler DestroyNotify2;
    }

    /// <summary>Document coclasses: the interfaces plus their events.</summary>
    public partial interface PartDoc : IPartDoc, DPartDocEvents_Event { }
    public partial interface AssemblyDoc : IAssemblyDoc, DAssemblyDocEvents_Event { }
    public partial interface DrawingDoc : IDrawingDoc, DDrawingDocEvents_Event { }

    public partial interface IConfiguration
    {
        string Name { get; set; }
        IComponent2 GetRootComponent3(bool Resolve);
        int ChildComponentDisplayInBOM { get; set; }
    }

    public partial interface ICustomPropertyManager
    {
        int GetType2(string FieldName);
        int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting);
        int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved, out bool LinkToProperty);
        int Delete2(string FieldName);
        int GetAll3(ref object PropNames, ref object PropTypes, ref object PropValues, ref object Resolved, ref object PropLink);
    }

    public partial interface IComponent2
    {
        string Name2 { get; set; }
        string ReferencedConfiguration { get; set; }
        bool IsVirtual { get; }
        bool ExcludeFromBOM { get; set; }
        int Visible { get; set; }
        string GetPathName();
        object GetModelDoc2();
        object GetChildren();
        IComponent2 GetParent();
        int GetSuppression2();
        bool IsEnvelope();
        bool Select4(bool Append, object Data, bool ShowPopup);
        object GetMaterialPropertyValues2(int Config_opt, object Config_names);
        bool SetMaterialPropertyValues2(object MaterialPropertyValues, int Config_opt, object Config_names);
        bool RemoveMaterialProperty2(int Config_opt, object Config_names);
    }

    public partial interface ISelectionMgr
    {
        int GetSelectedObjectCount2(int Mark);
        object GetSelectedObject6(int Index, int Mark);
        int GetSelectedObjectType3(int Index, int Mark);
        IComponent2 GetSelectedObjectsComponent4(int Index, int Mark);
    }

    public partial interface ISketchManager
    {
        SketchPicture InsertSketchPicture(string FileName);
    }

    public partial interface ISketchPicture { }
    public partial interface SketchPicture : ISketchPicture { }
}
