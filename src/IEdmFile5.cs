/*
 * Declares the COM interface for one file object, extending IEdmObject5. Get-only properties
 * expose its ID, name, lock holder and current revision and version, and each read is a separate
 * call into the native object. The folders that hold the file are walked with the
 * GetFirstFolderPosition/GetNextFolder cursor pair. Several methods take an int folder ID, the
 * same type as IEdmFolder5.ID, which ties file operations to a specific folder.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("BDFB0459-491E-4E29-9E86-A726B508766F")]
  public interface IEdmFile5 : IEdmObject5 {
    
    /// <summary>
    /// There is no setter, so the identifier cannot be changed through this interface.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(1)]
    int ID {
      [System.Runtime.InteropServices.DispIdAttribute(1)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// Returned as a BSTR and converted to a new managed string on each read.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(4)]
    string Name {
      [System.Runtime.InteropServices.DispIdAttribute(4)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    
    /// <summary>
    /// Takes no arguments and returns nothing, so the only failure signal is an exception mapped
    /// from the returned HRESULT.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(6)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void Refresh();
    
    /// <summary>
    /// Starts the folder walk. The returned IEdmPos5 is then passed to GetNextFolder on every step.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(7)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmPos5 GetFirstFolderPosition();
    
    /// <summary>
    /// poPosition is [In] by value, so the cursor object itself must carry the walk's progress.
    /// Each call returns one IEdmFolder5 wrapper.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(8)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmFolder5 GetNextFolder(
                              [System.Runtime.InteropServices.InAttribute()]
                              [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
                              IEdmPos5 poPosition);
    
    /// <summary>
    /// The folder is chosen by its int ID, for example IEdmFolder5.ID of a folder from
    /// GetNextFolder. The path comes back as a BSTR.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(9)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
    string GetLocalPath([System.Runtime.InteropServices.InAttribute()] int lParentFolderID);
    
    /// <summary>
    /// Both ref object arguments are VARIANTs, so each can carry an int or a string, as their names
    /// suggest. They are optional with a null default, so a C# caller may omit them and the
    /// compiler passes a temporary holding null. lEdmGetFlags is 1 when omitted, and bsNewName also
    /// has a default.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(10)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void GetFileCopy(
                     [System.Runtime.InteropServices.InAttribute()]
                     int lParentWnd, 
                     [System.Runtime.InteropServices.InAttribute()]
                     [System.Runtime.InteropServices.OptionalAttribute()]
                     [System.Runtime.InteropServices.DefaultParameterValueAttribute(null)]
                     [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
                     ref object poVersionNoOrRevisionName, 
                     [System.Runtime.InteropServices.InAttribute()]
                     [System.Runtime.InteropServices.OptionalAttribute()]
                     [System.Runtime.InteropServices.DefaultParameterValueAttribute(null)]
                     [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
                     ref object poPathOrFolderID, 
                     [System.Runtime.InteropServices.InAttribute()]
                     int lEdmGetFlags = 1, 
                     [System.Runtime.InteropServices.InAttribute()]
                     [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                     string bsNewName = "");
    
    /// <summary>
    /// Takes the parent folder ID as an int, as GetLocalPath does. lEdmLockFlags is 0 when the
    /// caller leaves it out.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(11)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void LockFile(
                  [System.Runtime.InteropServices.InAttribute()]
                  int lParentFolderID, 
                  [System.Runtime.InteropServices.InAttribute()]
                  int lParentWnd, 
                  [System.Runtime.InteropServices.InAttribute()]
                  int lEdmLockFlags = 0);
    
    /// <summary>
    /// bsComment is required and sent as a BSTR. lEdmUnlockFlags is made optional with a default of
    /// 0 through attributes, which C# treats the same as writing = 0. poIEdmRefCallback is
    /// marshaled as a bare IUnknown pointer, so any COM-visible object can be passed.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(12)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void UnlockFile(
                    [System.Runtime.InteropServices.InAttribute()]
                    int lParentWnd, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                    string bsComment, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.DefaultParameterValueAttribute(0)]
                    int lEdmUnlockFlags, 
                    [System.Runtime.InteropServices.InAttribute()]
                    [System.Runtime.InteropServices.OptionalAttribute()]
                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IUnknown)]
                    object poIEdmRefCallback);
    
    /// <summary>
    /// bGetLatestVersion crosses as a VARIANT_BOOL and is true when omitted, so a caller that wants
    /// false must pass it explicitly.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(13)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void UndoLockFile(
                      [System.Runtime.InteropServices.InAttribute()]
                      int lParentWnd, 
                      [System.Runtime.InteropServices.InAttribute()]
                      bool bGetLatestVersion = true);
    
    /// <summary>
    /// Unlike the int and string properties, this yields another COM object whose members are
    /// reached through its own wrapper.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(14)]
    IEdmState5 CurrentState {
      [System.Runtime.InteropServices.DispIdAttribute(14)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
      get;
    }
    
    /// <summary>
    /// Returns an IEdmReference5, from which the child and parent cursor pairs on that interface
    /// can be started. lVersionNo is 0 when omitted.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(17)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmReference5 GetReferenceTree(
                                    [System.Runtime.InteropServices.InAttribute()]
                                    int lParentFolderID, 
                                    [System.Runtime.InteropServices.InAttribute()]
                                    int lVersionNo = 0);
    
    /// <summary>
    /// This bool has no MarshalAs, so it crosses as a VARIANT_BOOL, unlike the 4-byte BOOL returned
    /// by GetVar and GetVarFromDb.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(19)]
    bool IsLocked {
      [System.Runtime.InteropServices.DispIdAttribute(19)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// Returns the holder as an IEdmUser5 interface. LockedByUserID below returns an int instead,
    /// so it needs no extra wrapper.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(21)]
    IEdmUser5 LockedByUser {
      [System.Runtime.InteropServices.DispIdAttribute(21)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
      get;
    }
    
    /// <summary>
    /// Returned as a BSTR. This and the other lock properties are each separate COM calls, so
    /// reading them together means several round trips.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(22)]
    string LockedOnComputer {
      [System.Runtime.InteropServices.DispIdAttribute(22)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    
    /// <summary>
    /// Revisions are named by strings here while CurrentVersion is an int. GetFileCopy and
    /// GetConfigurations accept either form through their VARIANT argument.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(23)]
    string CurrentRevision {
      [System.Runtime.InteropServices.DispIdAttribute(23)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    
    /// <summary>
    /// It has the same int type that GetLocalVersionNo returns, so a caller can compare the two
    /// directly.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(24)]
    int CurrentVersion {
      [System.Runtime.InteropServices.DispIdAttribute(24)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// A get-only int, read through a COM call on each access.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(27)]
    int LockedByUserID {
      [System.Runtime.InteropServices.DispIdAttribute(27)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// bsOptionalPath has a DefaultParameterValue, so C# callers may omit it. The returned
    /// interface provides GetVar and SetVar for named values.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(28)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmEnumeratorVariable5 GetEnumeratorVariable([System.Runtime.InteropServices.InAttribute()]
                                                  [System.Runtime.InteropServices.OptionalAttribute()]
                                                  [System.Runtime.InteropServices.DefaultParameterValueAttribute("")]
                                                  [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                                                  string bsOptionalPath);
    
    /// <summary>
    /// poPathOrFolderID is a ref VARIANT with no default. The caller must therefore box either a
    /// path string or a folder ID into an object variable and pass it by ref.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(29)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    int GetLocalVersionNo(
                          [System.Runtime.InteropServices.InAttribute()]
                          [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
                          ref object poPathOrFolderID);
    
    /// <summary>
    /// poVersionNoOrRevisionName is null when omitted. The names come back as an EdmStrLst5
    /// interface, not as a managed array.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(34)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    EdmStrLst5 GetConfigurations([System.Runtime.InteropServices.InAttribute()]
                                 [System.Runtime.InteropServices.OptionalAttribute()]
                                 [System.Runtime.InteropServices.DefaultParameterValueAttribute(null)]
                                 [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
                                 ref object poVersionNoOrRevisionName);
  }
}
