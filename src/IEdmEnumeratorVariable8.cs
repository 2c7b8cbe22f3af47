/*
 * Extends IEdmEnumeratorVariable7 with two members. One is a read that has the same name,
 * configuration and out-VARIANT shape as GetVar. The other is a CloseFile call whose only input is
 * a bFlush flag.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("183B3576-3408-401D-946D-ED3A8E8B207D")]
  public interface IEdmEnumeratorVariable8 : IEdmEnumeratorVariable7 {
    
    /// <summary>
    /// The parameters and marshaling match GetVar on IEdmEnumeratorVariable5, including the 4-byte
    /// BOOL result, so code written for one can call the other unchanged apart from the method
    /// name.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(7)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
    bool GetVarFromDb(
                      [System.Runtime.InteropServices.InAttribute()]
                      [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                      string bsVarName, 
                      [System.Runtime.InteropServices.InAttribute()]
                      [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                      string bsCfgName, 
                      [System.Runtime.InteropServices.OutAttribute()]
                      [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
                      out object poRetValue);
    
    /// <summary>
    /// bFlush has no default, so every caller must pass it. It crosses as a VARIANT_BOOL, and any
    /// failure surfaces as an exception mapped from the returned HRESULT.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(11)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void CloseFile(
                   [System.Runtime.InteropServices.InAttribute()]
                   bool bFlush);
  }
}
