/*
 * Declares a COM interface that returns version objects by number and walks revisions with a
 * cursor. GetFirstRevisionPosition yields an IEdmPos5, and the caller then hands that IEdmPos5 to
 * GetNextRevision once per revision, each call returning an IEdmRevision5.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("77438162-67E6-418C-8528-3E8C39DAA498")]
  public interface IEdmEnumeratorVersion5 {
    
    /// <summary>
    /// lVersionNo goes in as a plain 32-bit int. The result comes back as an interface pointer
    /// wrapped in a runtime callable wrapper.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(11)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmVersion5 GetVersion([System.Runtime.InteropServices.InAttribute()] int lVersionNo);
    
    [System.Runtime.InteropServices.DispIdAttribute(12)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmPos5 GetFirstRevisionPosition();
    
    /// <summary>
    /// poPos is an [In] interface pointer, not ref, so the method cannot hand back a new cursor.
    /// Any progress is kept inside the IEdmPos5 object, whose IsNull is the only state a caller can
    /// read between calls.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(13)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmRevision5 GetNextRevision(
                                  [System.Runtime.InteropServices.InAttribute()]
                                  [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
                                  IEdmPos5 poPos);
  }
}
