// Stand-in for the SolidWorks Document Manager API (SolidWorks.Interop.swdocumentmgr): the types the
// add-in's own interop file (src/NorroBex/Interop/SolidWorks.Interop.swdocumentmgr.cs) does not declare.
// Document Manager is found by COM ProgID; off Windows that look-up fails and the add-in falls back.
// The enums SwDmDocumentType, SwDmDocumentOpenError, SwDmCustomInfoType and SwDmDocumentSaveError are
// declared in src/, which this assembly cannot see: members taking them are generic over the enum type
// (the compiler infers it from the call, so call sites keep their real form); Save returns the
// SwDmDocumentSaveError value as int.
namespace SolidWorks.Interop.swdocumentmgr
{
    public partial interface ISwDMClassFactory
    {
        SwDMApplication GetApplication(string LicenseKey);
    }

    public partial interface ISwDMApplication
    {
        SwDMDocument GetDocument<TDocType, TOpenError>(string FullPathName, TDocType DocType, bool AllowReadOnly, out TOpenError Result);
        SwDMSearchOption GetSearchOptionObject();
    }
    public partial interface SwDMApplication : ISwDMApplication { }

    public partial interface ISwDMSearchOption
    {
        int SearchFilters { get; set; }
        bool AddSearchPath(string Path);
    }
    public partial interface SwDMSearchOption : ISwDMSearchOption { }

    public partial interface ISwDMDocument
    {
        string Author { get; set; }
        string LastSavedBy { get; }
        string CreationDate { get; }
        string LastSavedDate { get; }
        SwDMConfigurationMgr ConfigurationManager { get; }
        object GetAllExternalReferences(SwDMSearchOption SrcOption);
        bool AddCustomProperty<TInfoType>(string FieldName, TInfoType Type, string Value);
        bool SetCustomProperty(string FieldName, string Value);
        bool DeleteCustomProperty(string FieldName);
        int Save();
        void CloseDoc();
    }
    /// <summary>Flattened: the interop's chain ISwDMDocument2..11 is not declared here (src declares ISwDMDocument11 alone).</summary>
    public partial interface ISwDMDocument12 : ISwDMDocument { }
    public partial interface SwDMDocument : ISwDMDocument12 { }

    public partial interface ISwDMConfigurationMgr
    {
        object GetConfigurationNames();
        object GetConfigurationByName(string ConfigName);
    }
    public partial interface SwDMConfigurationMgr : ISwDMConfigurationMgr { }

    public partial interface ISwDMConfiguration
    {
        bool AddCustomProperty<TInfoType>(string FieldName, TInfoType Type, string Value);
        bool SetCustomProperty(string FieldName, string Value);
        bool DeleteCustomProperty(string FieldName);
    }

    /// <summary>Flattened like ISwDMDocument12.</summary>
    public partial interface ISwDMConfiguration4 : ISwDMConfiguration { }
}
