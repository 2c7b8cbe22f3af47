/*
 * Declares the opaque cursor returned by every GetFirst...Position method in these interfaces and
 * passed back to the matching GetNext method. IsNull is its only member and the only state a
 * caller can read.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("31732F6B-3B90-44D2-BBC4-4B009A607524")]
  public interface IEdmPos5 {
    
    /// <summary>
    /// Declared without MarshalAs, so it crosses as a VARIANT_BOOL.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(1)]
    bool IsNull {
      [System.Runtime.InteropServices.DispIdAttribute(1)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
  }
}
