/*
 * Declares COM interop types through which managed code works with the document manager and add-in
 * libraries: interfaces returning custom properties and a PNG preview, status and kind enums, and
 * the add-in connect and disconnect contract. Each type carries a GUID and a
 * TypeIdentifierAttribute, letting the runtime treat it as equivalent to other embedded copies
 * with the same identity. Nothing here holds state or implements behaviour.
 */
namespace SolidWorks.Interop.swdocumentmgr
{
    /// <summary>
    /// InterfaceType 1 is ComInterfaceType.InterfaceIsIUnknown, so members are called through the
    /// vtable rather than through IDispatch; the same holds for each interface here.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImportAttribute()]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(((short)1))]
    [global::System.Runtime.InteropServices.Guid("6FBD92CD-3AB7-495E-9140-5A6A57F2431E")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface ISwDMConfiguration5 : SolidWorks.Interop.swdocumentmgr.ISwDMConfiguration4 {
        
        /// <summary>
        /// Each out parameter is marshalled as a VARIANT and arrives as a plain object, so the
        /// caller must cast it to whatever the document manager stored; nothing here checks that.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void GetAllCustomPropertyNamesAndValues([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)] out object names, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)] out object types, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)] out object linkedTo, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)] out object values);
    }

    [global::System.Runtime.InteropServices.ComImportAttribute()]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(((short)1))]
    [global::System.Runtime.InteropServices.Guid("0245EA0B-3622-428B-A7A6-896B512DC2B9")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface ISwDMDocument11 {
        /// <summary>
        /// The preview comes back as a VARIANT-wrapped object, with its status reported separately
        /// through result.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
        object GetPreviewPNGBitmapBytes(out SolidWorks.Interop.swdocumentmgr.SwDmPreviewError result);
    }

    [global::System.Runtime.InteropServices.ComImportAttribute()]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(((short)1))]
    [global::System.Runtime.InteropServices.Guid("304F1E9E-9096-466A-A3A6-379C0AC630A6")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface ISwDMDocument13 : SolidWorks.Interop.swdocumentmgr.ISwDMDocument12 {
        
        /// <summary>
        /// Same four VARIANT outputs as the configuration method above, but read at document level.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void GetAllCustomPropertyNamesAndValues([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)] out object names, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)] out object types, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)] out object linkedTo, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)] out object values);
    }

    /// <summary>
    /// Values are neither contiguous nor ordered (Text is 30, Number is 3), so map them by exact
    /// value, not by range or index; an unlisted integer still casts to this type.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("453E6E97-6541-404F-95A1-9DD3E30B3296")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("4F55C30F-4CFD-49E9-A1A2-00C161EF4395", "SolidWorks.Interop.swdocumentmgr.SwDmCustomInfoType")]
    public enum SwDmCustomInfoType {
        
        swDmCustomInfoUnknown = 0,
        
        swDmCustomInfoText = 30,
        
        swDmCustomInfoDate = 64,
        
        swDmCustomInfoNumber = 3,
        
        swDmCustomInfoYesOrNo = 11,
        
        swDmCustomInfoEquation = 105,
    }

    /// <summary>
    /// Values run 0 through 6 with no gaps; 0 is also the default of an unset field of this type.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("B3373D34-0D7B-4E3B-8458-A84D54ECF47C")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("4F55C30F-4CFD-49E9-A1A2-00C161EF4395", "SolidWorks.Interop.swdocumentmgr.SwDmDocumentOpenError")]
    public enum SwDmDocumentOpenError {
        
        swDmDocumentOpenErrorNone = 0,
        
        swDmDocumentOpenErrorFail = 1,
        
        swDmDocumentOpenErrorNonSW = 2,
        
        swDmDocumentOpenErrorFileNotFound = 3,
        
        swDmDocumentOpenErrorFileReadOnly = 4,
        
        swDmDocumentOpenErrorNoLicense = 5,
        
        swDmDocumentOpenErrorFutureVersion = 6,
    }

    /// <summary>
    /// Fail is 2 here but 1 in SwDmDocumentOpenError, so compare each status only with its own
    /// enum, never by raw number.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("EB215E1E-D9FD-47E6-A9E3-4E4C52D3A34D")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("4F55C30F-4CFD-49E9-A1A2-00C161EF4395", "SolidWorks.Interop.swdocumentmgr.SwDmDocumentSaveError")]
    public enum SwDmDocumentSaveError {
        
        swDmDocumentSaveErrorNone = 0,
        
        swDmDocumentSaveErrorReadOnly = 1,
        
        swDmDocumentSaveErrorFail = 2,
    }

    /// <summary>
    /// Unknown is 0, so a variable of this type that was never assigned reads as Unknown.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("46AC2AEE-4EE9-4A29-9966-78300320C0F6")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("4F55C30F-4CFD-49E9-A1A2-00C161EF4395", "SolidWorks.Interop.swdocumentmgr.SwDmDocumentType")]
    public enum SwDmDocumentType {
        
        swDmDocumentUnknown = 0,
        
        swDmDocumentPart = 1,
        
        swDmDocumentAssembly = 2,
        
        swDmDocumentDrawing = 3,
    }

    /// <summary>
    /// Values skip 3, so an array indexed by status needs five slots for four members, and a range
    /// check up to 4 admits an undefined 3.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("DFE025C8-3F62-4EBF-9DD9-7CE27AF2D2A9")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("4F55C30F-4CFD-49E9-A1A2-00C161EF4395", "SolidWorks.Interop.swdocumentmgr.SwDmPreviewError")]
    public enum SwDmPreviewError {
        
        swDmPreviewErrorNone = 0,
        
        swDmPreviewErrorFileOpen = 1,

        swDmPreviewErrorNoPreview = 2,

        swDmPreviewErrorMakeBmpFail = 4,
    }
}

namespace SolidWorks.Interop.swpublished
{
    /// <summary>
    /// Both methods return a bool that marshals by default as a 4-byte Win32 BOOL.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImportAttribute()]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(((short)1))]
    [global::System.Runtime.InteropServices.Guid("DA306A0D-EAC5-4406-8610-B1DA805D9270")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface ISwAddin {
        /// <summary>
        /// ThisSW arrives as an IDispatch reference typed as object, so the implementer casts it to
        /// the interface it needs; Cookie is an input-only integer.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool ConnectToSW([global::System.Runtime.InteropServices.InAttribute()] [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.IDispatch)] object ThisSW, [global::System.Runtime.InteropServices.InAttribute()] int Cookie);
        
        /// <summary>
        /// Takes no arguments, so anything from ConnectToSW that is needed at disconnection must be
        /// stored by the implementing class.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool DisconnectFromSW();
    }
}
