/*
 * Extends IEdmFolder5 with two members. One gives access to the containing folder, and the other
 * looks up an IEdmCard5 for an extension string.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  
  
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("7D4C9D88-39FC-4788-9C0F-247140BA2690")]
  public interface IEdmFolder6 : IEdmFolder5 {
    
    /// <summary>
    /// It is typed as IEdmFolder5, not IEdmFolder6, so reaching GetCard on the parent needs a cast.
    /// The runtime answers that cast with a QueryInterface on the wrapper.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(8)]
    IEdmFolder5 ParentFolder {
      [System.Runtime.InteropServices.DispIdAttribute(8)]
      [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
      [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
      get;
    }
    
    /// <summary>
    /// bsExtension goes in as a BSTR, and the card comes back as a new interface wrapper.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(19)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IEdmCard5 GetCard(
                      [System.Runtime.InteropServices.InAttribute()]
                      [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                      string bsExtension);
  }
}
