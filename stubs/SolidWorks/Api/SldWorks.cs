// Stand-in for the SolidWorks API (SolidWorks.Interop.sldworks): the application, its events,
// the CommandManager and the task pane, as the add-in calls them.
using System;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A COM indexed property (e.g. <c>ICommandGroup.CommandID[i]</c>): C# reads it through this small indexer object.</summary>
    public sealed partial class IndexedProperty<TKey, TValue>
    {
        /// <summary>
        /// No such class exists in the SolidWorks interop. There, C# reaches an indexed property
        /// through its get_ method or through indexer syntax on embedded interop types. Here every
        /// read only calls the delegate given to the constructor, and a null delegate is not
        /// checked until the first index.
        /// </summary>
        private readonly Func<TKey, TValue> _get;
        public IndexedProperty(Func<TKey, TValue> get) { _get = get; }
        public TValue this[TKey key] => _get(key);
    }

    public partial interface ISldWorks
    {
        object ActiveDoc { get; }
        IModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings);
        object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors);
        void CloseDoc(string Name);
        object NewDocument(string TemplateName, int PaperSize, double Width, double Height);
        object GetOpenDocumentByName(string DocumentName);
        object GetDocuments();
        object GetFirstDocument();
        bool GetPreviewBitmapFile(string DocumentName, string ConfigName, string BitmapFileName);
        bool ReplaceReferencedDocument(string ReferencingDocument, string ReferencedDocument, string NewReference);
        object GetExportFileData(int FileType);
        object GetDocumentDependencies2(string Document, bool Traverse, bool SearchFolders, bool AddReadOnlyInfo);

        bool GetUserPreferenceToggle(int UserPreferenceValue);
        void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag);
        int GetUserPreferenceIntegerValue(int UserPreferenceValue);
        bool SetUserPreferenceIntegerValue(int UserPreferenceValue, int Value);
        string GetUserPreferenceStringValue(int UserPreference);

        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
        ICommandManager GetCommandManager(int Cookie);
        ITaskpaneView CreateTaskpaneView3(object IconFiles, string ToolTip);
    }

    public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_FileCloseNotifyEventHandler(string FileName, int reason);

    public partial interface DSldWorksEvents_Event
    {
        /// <summary>
        /// Only two application events are declared here. The interop's application event interface
        /// also has others, such as FileOpenNotify2 and FileNewNotify2.
        /// </summary>
        event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;
    }

    /// <summary>The application coclass: the interface plus its events.</summary>
    public partial interface SldWorks : ISldWorks, DSldWorksEvents_Event { }

    public partial interface ICommandManager
    {
        ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors);
        bool RemoveCommandGroup2(int UserID, bool RuntimeOnly);
        ICommandTab GetCommandTab(int DocumentType, string Name);
        ICommandTab AddCommandTab(int DocumentType, string Name);
        bool RemoveCommandTab(ICommandTab Tab);
    }

    public partial interface ICommandGroup
    {
        object IconList { get; set; }
        object MainIconList { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool Activate();
        /// <summary>Indexed property CommandID(CommandIndex): the command id SolidWorks gave an item.</summary>
        IndexedProperty<int, int> CommandID { get; }
    }

    public partial interface ICommandTab
    {
        ICommandTabBox AddCommandTabBox();
    }

    public partial interface ICommandTabBox
    {
        bool AddCommands(object CommandIDs, object TextDisplayStyles);
    }

    public partial interface ITaskpaneView
    {
        bool DisplayWindowFromHandlex64(long Handle);
        bool ShowView();
        bool DeleteView();
    }
}
