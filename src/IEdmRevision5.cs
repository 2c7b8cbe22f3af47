/*
 * Declares a COM interface for a revision entry, as returned by
 * IEdmEnumeratorVersion5.GetNextRevision, which reports a version number and a time value.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("E291E44B-A7D1-48B6-AD59-02B123056DE7")]
  public interface IEdmRevision5 {
    
    /// <summary>
    /// A get-only int, the same type used for version numbers on IEdmFile5.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(1)]
    int VersionNo {
      [System.Runtime.InteropServices.DispIdAttribute(1)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// Typed as object because it crosses as a VARIANT, so callers must check the runtime type
    /// before converting it.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(3)]
    object Time {
      [System.Runtime.InteropServices.DispIdAttribute(3)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
      get;
    }
  }
}
