/*
 * Extends IEdmReference6 with two members: an int count, and a parent-cursor start that also takes
 * reference flags.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("6AA0FFB5-2A2C-4E31-A68D-9BFC9BAB9D2D")]
  public interface IEdmReference7 : IEdmReference6 {
    
    /// <summary>
    /// A get-only int, read through a separate COM call on each access.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(21)]
    int RefCount {
      [System.Runtime.InteropServices.DispIdAttribute(21)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      get;
    }
    
    /// <summary>
    /// Matches GetFirstParentPosition on IEdmReference5 with lEdmRefFlags added, and none of the
    /// three arguments has a default. The returned cursor goes to GetNextParent.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(24)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmPos5 GetFirstParentPosition2([System.Runtime.InteropServices.InAttribute()]
                                     int lVersionOrZero, 
                                     [System.Runtime.InteropServices.InAttribute()]
                                     bool bGetAllParentVersions, 
                                     [System.Runtime.InteropServices.InAttribute()]
                                     int lEdmRefFlags);
  }
}
