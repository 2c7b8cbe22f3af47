// Stand-in for the SolidWorks API constants (SolidWorks.Interop.swconst): the enumerations and
// members the add-in uses. Values follow the SolidWorks interop where they are known; the
// user-preference ids are only distinct numbers here.
using System;

namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3, swDocSDM = 4, swDocLAYOUT = 5, swDocIMPORTED_PART = 6, swDocIMPORTED_ASSEMBLY = 7 }

    public enum swCustomInfoType_e { swCustomInfoUnknown = 0, swCustomInfoNumber = 3, swCustomInfoDouble = 5, swCustomInfoYesOrNo = 11, swCustomInfoText = 30, swCustomInfoDate = 64, swCustomInfoEquation = 105 }
    /// <summary>
    /// Only two add options are declared here. The interop also has swCustomPropertyDeleteAndAdd =
    /// 1, which this stub lacks.
    /// </summary>
    public enum swCustomPropertyAddOption_e { swCustomPropertyOnlyIfNew = 0, swCustomPropertyReplaceValue = 2 }
    public enum swCustomInfoAddResult_e { swCustomInfoAddResult_AddedOrChanged = 0, swCustomInfoAddResult_GenericFail = 1, swCustomInfoAddResult_MismatchAgainstExistingType = 2, swCustomInfoAddResult_MismatchAgainstSpecifiedType = 3 }
    /// <summary>
    /// The interop also declares swCustomInfoGetResult_CachedValue = 0. In this stub a Get6 result
    /// of 0 has no named member.
    /// </summary>
    public enum swCustomInfoGetResult_e { swCustomInfoGetResult_ResolvedValue = 1, swCustomInfoGetResult_NotPresent = 2 }
    /// <summary>
    /// The interop also has swCustomInfoDeleteResult_LinkedProp = 2, which is missing from this
    /// stub.
    /// </summary>
    public enum swCustomInfoDeleteResult_e { swCustomInfoDeleteResult_OK = 0, swCustomInfoDeleteResult_NotPresent = 1 }

    public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1, swOpenDocOptions_ReadOnly = 2 }
    public enum swFileLoadError_e { swGenericError = 1, swFileNotFoundError = 2, swInvalidFileTypeError = 1024 }
    public enum swRebuildOnActivation_e { swDontRebuildActiveDoc = 1 }

    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    [Flags] public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1, swSaveAsOptions_Copy = 2 }
    public enum swFileSaveTypes_e { swFileSave = 1, swFileSaveAs = 2, swFileSaveAsCopy = 3 }
    [Flags] public enum swFileSaveError_e { swGenericSaveError = 1, swReadOnlySaveError = 2, swFileNameEmpty = 4, swFileNameContainsAtSign = 8, swFileLockError = 16, swFileSaveFormatNotAvailable = 32, swFileSaveAsDoNotOverwrite = 128, swFileSaveAsInvalidFileExtension = 256, swFileSaveAsNoSelection = 512, swFileSaveAsBadEDrawingsVersion = 1024, swFileSaveAsNameExceedsMaxPathLength = 2048, swFileSaveAsNotSupported = 4096, swFileSaveRequiresSavingReferences = 8192 }
    [Flags] public enum swFileSaveWarning_e { swFileSaveWarning_RebuildError = 1, swFileSaveWarning_NeedsRebuild = 2, swFileSaveWarning_ViewsNeedUpdate = 4, swFileSaveWarning_AnimatorNeedToSolve = 8, swFileSaveWarning_AnimatorFeatureEdits = 16, swFileSaveWarning_EdrwingsBadSelection = 32, swFileSaveWarning_AnimatorLightEdits = 64, swFileSaveWarning_AnimatorCameraViews = 128, swFileSaveWarning_AnimatorSectionViews = 256, swFileSaveWarning_MissingOLEObjects = 512, swFileSaveWarning_OpenedViewOnly = 1024, swFileSaveWarning_XmlInvalid = 2048 }

    public enum swExportDataFileType_e { swExportPdfData = 1 }
    public enum swExportDataSheetsToExport_e { swExportData_ExportCurrentSheet = 1, swExportData_ExportAllSheets = 2, swExportData_ExportSpecifiedSheets = 3 }

    [Flags] public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }

    /// <summary>
    /// The interop also declares swComponentFullyResolved = 2, between lightweight and resolved. It
    /// is absent here, so that state has no name in this stub.
    /// </summary>
    public enum swComponentSuppressionState_e { swComponentSuppressed = 0, swComponentLightweight = 1, swComponentResolved = 3, swComponentFullyLightweight = 4 }
    public enum swComponentVisibilityState_e { swComponentHidden = 0, swComponentVisible = 1 }
    public enum swAddComponentConfigOptions_e { swAddComponentConfigOptions_CurrentSelectedConfig = 0 }
    public enum swReplaceComponentsConfiguration_e { swReplaceComponentsConfiguration_MatchName = 0 }
    public enum swInConfigurationOpts_e { swThisConfiguration = 1, swAllConfiguration = 2, swSpecifyConfiguration = 3 }

    public enum swToolBoxPartType_e { swNotAToolboxPart = 0 }
    public enum swRenameDocumentError_e { swRenameDocumentError_None = 0, swRenameDocumentError_Failed = 1, swRenameDocumentError_NameAlreadyExists = 2, swRenameDocumentError_InvalidName = 3, swRenameDocumentError_ReadOnly = 4 }
    public enum swPackAndGoSaveStatus_e { swPackAndGoSaveStatus_Succeed = 0, swPackAndGoSaveStatus_Fail = 1, swPackAndGoSaveStatus_SkipCopy = 2 }

    public enum swSelectType_e { swSelNOTHING = 0, swSelFACES = 2, swSelDRAWINGVIEWS = 12, swSelCOMPONENTS = 20, swSelBODYFEATURES = 22, swSelSOLIDBODIES = 76 }
    /// <summary>
    /// Only three body types are declared here. The interop enum goes on with wire, minimum,
    /// general and empty bodies.
    /// </summary>
    public enum swBodyType_e { swAllBodies = -1, swSolidBody = 0, swSheetBody = 1 }
    public enum swBendAllowanceTypes_e { swBendAllowanceBendTable = 1, swBendAllowanceKFactor = 2, swBendAllowanceDirect = 3, swBendAllowanceDeduction = 4, swBendAllowanceBendCalculationTable = 5, swBendAllowanceGaugeTable = 6 }
    public enum swFeatureError_e { swFeatureErrorNone = 0, swFeatureErrorUnknown = 1, swFeatureErrorFilletNoFace = 2, swFeatureErrorFilletModelGeometry = 3, swFeatureErrorMateInvalidEntity = 4, swFeatureErrorMateDanglingGeometry = 5, swFeatureErrorMateOverdefined = 6, swFeatureErrorExtrusionDisjoint = 7, swFeatureErrorSketchUnderdefined = 8, swFeatureErrorSketchOverdefined = 9, swFeatureErrorDanglingEntity = 10 }

    public enum swAnnotationType_e { swDisplayDimension = 4, swNote = 6 }
    public enum swBomType_e { swBomType_TopLevelOnly = 1, swBomType_PartsOnly = 2, swBomType_Indented = 3 }
    public enum swImportModelItemsSource_e { swImportModelItemsFromEntireModel = 0 }

    public enum swUnitSystem_e { swUnitSystem_CGS = 1, swUnitSystem_MKS = 2, swUnitSystem_IPS = 3, swUnitSystem_Custom = 4, swUnitSystem_MMGS = 5 }
    public enum swDetailingStandard_e { swDetailingStandardANSI = 1, swDetailingStandardISO = 2, swDetailingStandardDIN = 3, swDetailingStandardJIS = 4, swDetailingStandardBSI = 5, swDetailingStandardGOST = 6, swDetailingStandardGB = 7 }
    public enum swUserPreferenceOption_e { swDetailingNoOptionSpecified = 0 }

    public enum swUserPreferenceToggle_e
    {
        swSTLBinaryFormat = 69, swSTLComponentsIntoOneFile = 70, swSTLShowInfoOnSave = 71, swSTLPreview = 72,
        swIGESComponentsIntoOneFile = 80, swDXFDontShowMap = 90, swEDrawingsOkayToMeasure = 100,
        swPDFExportInColor = 110, swPDFExportEmbedFonts = 111, swPDFExportHighQuality = 112, swPDFViewOnSave = 113,
        sw3MFShowInfoOnSave = 120
    }

    public enum swUserPreferenceIntegerValue_e
    {
        swUnitsLinear = 4, swUnitSystem = 525,
        swDxfVersion = 200, swDxfMultiSheetOption = 201, swExportStlUnits = 210, swSTLQuality = 211,
        swParasolidOutputVersion = 220, swStepAP = 230, swTiffScreenOrPrintCapture = 240, swTiffPrintDPI = 241
    }

    public enum swUserPreferenceStringValue_e
    {
        swDefaultTemplatePart = 8, swDefaultTemplateAssembly = 9, swDefaultTemplateDrawing = 10, swFileLocationsToolbox = 30
    }
}
