/*
 * Declares a COM interface for a node reached from IEdmFile5.GetReferenceTree. Each node reports
 * file and folder IDs, a version, a found path and a name, and it returns the file and folder as
 * objects. Children are walked with GetFirstChildPosition/GetNextChild and parents with
 * GetFirstParentPosition/GetNextParent. Every next call returns another IEdmReference5, so a
 * caller can repeat the walk from each result to any depth.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("1CEB77B8-9FDA-45D3-A85A-8E8C0ECA357D")]
  public interface IEdmReference5 {
    
    /// <summary>
    /// Plain int. Use File when an interface to the file is needed instead.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(1)]
    int FileID {
      [System.Runtime.InteropServices.DispIdAttribute(1)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// Plain int of the same type as IEdmFolder5.ID. Folder returns the matching interface.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(2)]
    int FolderID {
      [System.Runtime.InteropServices.DispIdAttribute(2)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// A 32-bit int, the same type used by IEdmFile5.CurrentVersion and GetLocalVersionNo.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(3)]
    int VersionRef {
      [System.Runtime.InteropServices.DispIdAttribute(3)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// Returned as a BSTR and converted to a managed string on each read.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(6)]
    string FoundPath {
      [System.Runtime.InteropServices.DispIdAttribute(6)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    
    /// <summary>
    /// Returned as a BSTR on each read.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(7)]
    string Name {
      [System.Runtime.InteropServices.DispIdAttribute(7)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
    
    /// <summary>
    /// Each read makes a COM call and returns an IEdmFile5 wrapper.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(8)]
    IEdmFile5 File {
      [System.Runtime.InteropServices.DispIdAttribute(8)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
      get;
    }
    
    /// <summary>
    /// Each read makes a COM call and returns an IEdmFolder5 wrapper.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(9)]
    IEdmFolder5 Folder {
      [System.Runtime.InteropServices.DispIdAttribute(9)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
      get;
    }
    
    /// <summary>
    /// pbsProjectName is [In, Out] by ref, so the caller must pass a string variable whose contents
    /// are sent and may be overwritten on return. The two bools cross as VARIANT_BOOL, and lVersion
    /// is 0 when omitted.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(15)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmPos5 GetFirstChildPosition(
                                   [System.Runtime.InteropServices.InAttribute()]
                                   [System.Runtime.InteropServices.OutAttribute()]
                                   [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                                   ref string pbsProjectName, 
                                   [System.Runtime.InteropServices.InAttribute()]
                                   bool bIsTopParent, 
                                   [System.Runtime.InteropServices.InAttribute()]
                                   bool bPermitReadLocal, 
                                   [System.Runtime.InteropServices.InAttribute()]
                                   int lVersion = 0);
    
    /// <summary>
    /// Takes the cursor from GetFirstChildPosition, or from GetFirstChildPosition2 on
    /// IEdmReference10, by value. Each call returns a child node that can start its own child walk.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(16)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmReference5 GetNextChild([System.Runtime.InteropServices.InAttribute()]
                                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
                                IEdmPos5 poPos);
    
    /// <summary>
    /// Neither argument has a default, so both must always be passed. bGetAllParentVersions crosses
    /// as a VARIANT_BOOL.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(17)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmPos5 GetFirstParentPosition(
                                    [System.Runtime.InteropServices.InAttribute()]
                                    int lVersionOrZero, 
                                    [System.Runtime.InteropServices.InAttribute()]
                                    bool bGetAllParentVersions);
    
    /// <summary>
    /// Takes the cursor from GetFirstParentPosition, or from GetFirstParentPosition2 on
    /// IEdmReference7. Each call returns a parent node that can start its own parent walk.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(18)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmReference5 GetNextParent([System.Runtime.InteropServices.InAttribute()]
                                 [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
                                 IEdmPos5 poPos);
  }
}
