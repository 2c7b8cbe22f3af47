/*
 * Extends IEdmReference9 with two members: a child-cursor start that also takes reference flags,
 * and the configuration name of the reference.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("66557918-202B-4CC7-BF69-702E791DC8EA")]
  public interface IEdmReference10 : IEdmReference9 {
    
    /// <summary>
    /// Matches GetFirstChildPosition on IEdmReference5 with lEdmRefFlags added, and that flag
    /// argument has no default. pbsProjectName is [In, Out] by ref, so the caller's string is sent
    /// and may be replaced on return. lVersion is 0 when omitted, and the returned cursor goes to
    /// GetNextChild.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(23)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmPos5 GetFirstChildPosition2(
                                    [System.Runtime.InteropServices.InAttribute()]
                                    [System.Runtime.InteropServices.OutAttribute()]
                                    [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                                    ref string pbsProjectName, 
                                    [System.Runtime.InteropServices.InAttribute()]
                                    bool bIsTopParent, 
                                    [System.Runtime.InteropServices.InAttribute()]
                                    bool bPermitReadLocal, 
                                    [System.Runtime.InteropServices.InAttribute()]
                                    int lEdmRefFlags, 
                                    [System.Runtime.InteropServices.InAttribute()]
                                    int lVersion = 0);
    
    /// <summary>
    /// A get-only BSTR, converted to a managed string on each read.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(28)]
    string RefConfiguration {
      [System.Runtime.InteropServices.DispIdAttribute(28)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
      get;
    }
  }
}
