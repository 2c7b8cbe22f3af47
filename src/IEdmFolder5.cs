/*
 * Declares the COM interface for a folder object, extending IEdmObject5. It offers two cursor
 * walks, over subfolders with GetFirstSubFolderPosition/GetNextSubFolder and over files with
 * GetFirstFilePosition/GetNextFile. Each walk hands the same IEdmPos5 back on every step. It also
 * offers direct lookups by name and calls that add a file or a subfolder. Its int ID has the same
 * type that IEdmFile5 methods take as lParentFolderID.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("050E7719-E0B4-4824-824F-6055B41B52FD")]
  public interface IEdmFolder5 : IEdmObject5 {
    
    /// <summary>
    /// This is an int of the kind passed as lParentFolderID to IEdmFile5.GetLocalPath, LockFile and
    /// GetReferenceTree.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(1)]
    int ID {
      [System.Runtime.InteropServices.DispIdAttribute(1)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// Returned as a BSTR, converted to a managed string on each read.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(4)]
    string Name {
      [System.Runtime.InteropServices.DispIdAttribute(4)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    
    /// <summary>
    /// A get-only BSTR, read from the native object on every access.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(7)]
    string LocalPath {
      [System.Runtime.InteropServices.DispIdAttribute(7)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    
    /// <summary>
    /// Both walks use the same IEdmPos5 type, so nothing in the signatures stops a subfolder cursor
    /// being passed to GetNextFile. Keep each cursor with its own GetNext method.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(9)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmPos5 GetFirstSubFolderPosition();
    
    /// <summary>
    /// The cursor is passed [In] by value, so the walk's progress lives inside the IEdmPos5 object.
    /// Each step returns one subfolder wrapper.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(10)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmFolder5 GetNextSubFolder(
                                 [System.Runtime.InteropServices.InAttribute()]
                                 [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
                                 IEdmPos5 poPosition);
    
    /// <summary>
    /// Starts the file walk. Its cursor belongs with GetNextFile.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(11)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmPos5 GetFirstFilePosition();
    
    /// <summary>
    /// Each call returns one IEdmFile5 wrapper, whose ID and folder methods link back to folders
    /// like this one.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(12)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmFile5 GetNextFile(
                          [System.Runtime.InteropServices.InAttribute()]
                          [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
                          IEdmPos5 poPosition);
    
    /// <summary>
    /// Finds one subfolder by name in a single call, instead of walking the subfolder cursor.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(13)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmFolder5 GetSubFolder([System.Runtime.InteropServices.InAttribute()]
                             [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                             string bsFolderName);
    
    /// <summary>
    /// Finds one file by name in a single call, instead of walking the file cursor.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(14)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmFile5 GetFile(
                      [System.Runtime.InteropServices.InAttribute()]
                      [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                      string bsFileName);
    
    /// <summary>
    /// Returns an int. bsSrcPath is required, while bsNewFileName and lEdmAddFlags take their
    /// defaults when omitted, with 0 for the flags.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(15)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    int AddFile(
                [System.Runtime.InteropServices.InAttribute()]
                int lParentWnd, 
                [System.Runtime.InteropServices.InAttribute()]
                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                string bsSrcPath, 
                [System.Runtime.InteropServices.InAttribute()]
                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                string bsNewFileName = "", 
                [System.Runtime.InteropServices.InAttribute()]
                int lEdmAddFlags = 0);
    
    /// <summary>
    /// Unlike AddFile, this returns the new folder as an interface. poData is optional without a
    /// default value, so a C# caller can omit it and null is sent for the interface pointer.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(22)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmFolder5 AddFolder([System.Runtime.InteropServices.InAttribute()]
                          int lParentWnd, 
                          [System.Runtime.InteropServices.InAttribute()]
                          [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                          string bsFolderName, 
                          [System.Runtime.InteropServices.InAttribute()]
                          [System.Runtime.InteropServices.OptionalAttribute()]
                          [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
                          EdmFolderData poData);
  }
}
