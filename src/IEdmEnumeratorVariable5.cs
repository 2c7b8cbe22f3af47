/*
 * Declares a COM interface for reading and writing named values, each addressed by a variable name
 * plus a configuration name, on a native object that the runtime calls directly. Strings cross as
 * BSTRs and values as VARIANTs, so a managed caller passes and receives each value as a plain
 * object.
 */
namespace EPDM.Interop.epdm {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  
  
  /// <summary>
  /// The GUID must match the native interface ID, because the runtime uses it in the QueryInterface
  /// call it makes when a wrapper is cast to this type.
  /// </summary>
  [System.Runtime.InteropServices.ComImportAttribute()]
  [System.Runtime.InteropServices.GuidAttribute("BDD21F6C-9752-41EB-AFD3-87113315EDC0")]
  public interface IEdmEnumeratorVariable5 {
    
    /// <summary>
    /// Both names go in as BSTRs. The value comes back through out as a VARIANT that is turned into
    /// a managed object. The bool result is marshaled as a 4-byte Win32 BOOL, not the VARIANT_BOOL
    /// used for unannotated bools in COM interfaces.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(1)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
    bool GetVar(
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
    /// The value is passed by ref as a VARIANT, so the caller must hold it in an object variable.
    /// bOnlyIfPartOfCard has no MarshalAs, so it crosses as a VARIANT_BOOL, and false is sent when
    /// a C# caller leaves it out.
    /// </summary>
    [System.Runtime.InteropServices.DispIdAttribute(2)]
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void SetVar(
                [System.Runtime.InteropServices.InAttribute()]
                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                string bsVarName, 
                [System.Runtime.InteropServices.InAttribute()]
                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
                string bsCfgName, 
                [System.Runtime.InteropServices.InAttribute()]
                [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
                ref object poValue, 
                [System.Runtime.InteropServices.InAttribute()]
                bool bOnlyIfPartOfCard = false);
  }
}
