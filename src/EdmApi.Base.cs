namespace EPDM.Interop.epdm
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    // Base interfaces and types the declarations in EdmApi.Early.cs and IEdm*.cs lean on.
    // Hand-written like them; the GUIDs of these added ones are not those of the shipped interop.
    [Guid("55178D00-4B98-46DD-832F-ED2C003716D9")]
    [ComImport]
    public interface IEdmObject5
    {
    }
    /// <summary>
    /// These ComImport interfaces have no InterfaceType, so .NET treats them as dual. Derived
    /// members come after the base slots in declaration order, so the order of members and bases
    /// must not change.
    /// </summary>
    [Guid("67EE625E-AB69-49A0-AA7B-5832AB880D8C")]
    [ComImport]
    public interface IEdmVault6 : IEdmVault5
    {
    }
    [Guid("11EFB4F4-342E-4094-9ACE-93331B7DCF68")]
    [ComImport]
    public interface IEdmReference6 : IEdmReference5
    {
    }
    [Guid("453B797A-30F4-46DA-8C8B-7751BC7E39DB")]
    [ComImport]
    public interface IEdmReference8 : IEdmReference7
    {
    }
    [Guid("59284F6C-EF3F-48CF-8F1B-5B413186BBFA")]
    [ComImport]
    public interface IEdmReference9 : IEdmReference8
    {
    }
    [Guid("E02D6838-0576-4916-808F-C33816D463C7")]
    [ComImport]
    public interface IEdmUser6 : IEdmUser5
    {
    }
    [Guid("E938B8C0-9A7A-4C48-A64F-7EF97D0AE7FF")]
    [ComImport]
    public interface IEdmUser7 : IEdmUser6
    {
    }
    [Guid("D4B7A63E-99C7-442C-AE90-7CA9D4B487E8")]
    [ComImport]
    public interface IEdmUserMgr6 : IEdmUserMgr5
    {
    }
    [Guid("7AFD919D-ECE9-4D6E-B061-7ADCCE6B5185")]
    [ComImport]
    public interface IEdmUserMgr7 : IEdmUserMgr6
    {
    }
    [Guid("D2AE4D4C-135A-4D32-95B8-6F8007C55155")]
    [ComImport]
    public interface IEdmUserMgr8 : IEdmUserMgr7
    {
    }
    [Guid("E23ADCBF-E101-4C3E-BC61-472F18E0B71F")]
    [ComImport]
    public interface IEdmUserMgr9 : IEdmUserMgr8
    {
    }
    [Guid("0997AB24-1766-438B-AE84-802189504AA9")]
    [ComImport]
    public interface IEdmEnumeratorVariable6 : IEdmEnumeratorVariable5
    {
    }
    [Guid("9D446CFA-CCA6-40EA-BC95-776403332214")]
    [ComImport]
    public interface IEdmEnumeratorVariable7 : IEdmEnumeratorVariable6
    {
    }
    [Guid("D98C2285-9F12-4165-A3BC-42CBFF70C7A6")]
    [ComImport]
    public interface IEdmCard5 : IEdmObject5
    {
    }
    /// <summary>
    /// This uses the same GUID as IEdmStrLst5, so both names refer to one COM interface.
    /// </summary>
    [Guid("AAFEA179-C9AE-4032-81C4-2AFCAA67B81A")]
    [ComImport]
    public interface EdmStrLst5 : IEdmStrLst5
    {
    }
    [Guid("BCAA237F-6B05-40A2-9232-F846FD9BEF5D")]
    [ComImport]
    public interface EdmFolderData
    {
    }
    [Guid("C1A8CF65-018C-4024-B846-DF0171AE9C8F")]
    [ComImport]
    public interface IEdmDictionary5
    {
        /// <summary>
        /// The bool result says whether the key exists. The out value is only meaningful when it is
        /// true.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        bool StringGetAt([In, MarshalAs(UnmanagedType.BStr)] string bsKey, [MarshalAs(UnmanagedType.BStr)] out string pbsRetValue);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        void StringSetAt([In, MarshalAs(UnmanagedType.BStr)] string bsKey, [In, MarshalAs(UnmanagedType.BStr)] string bsValue);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(6)]
        void StringRemoveAt([In, MarshalAs(UnmanagedType.BStr)] string bsKey);
    }
    [Guid("6125A4F4-DD9B-481A-BBE2-D26E8962FE46")]
    [ComImport]
    public interface IEdmBatchUpdate2
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        void SetFolderVar([In] int lFolderID, [In] int lVariableID, [In, MarshalAs(UnmanagedType.Struct)] ref object poValue, [In] int lEdmBatchFlags);
        /// <summary>
        /// A failed commit reports each failure as one EdmBatchError2 entry in the returned array.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        int CommitUpdate(out EdmBatchError2[] ppoRetErrors, [In, MarshalAs(UnmanagedType.IUnknown)] object poCallback);
    }
    /// <summary>
    /// The field order and types set the marshaled layout, so they must keep matching the native
    /// struct.
    /// </summary>
    public struct EdmBatchError2
    {
        public int mlFileID;
        public int mlFolderID;
        public int mlVariableID;
        public int mlErrorCode;
    }
    public struct EdmViewInfo
    {
        [MarshalAs(UnmanagedType.BStr)] public string mbsVaultName;
        [MarshalAs(UnmanagedType.BStr)] public string mbsViewID;
        [MarshalAs(UnmanagedType.BStr)] public string mbsVaultID;
        [MarshalAs(UnmanagedType.BStr)] public string mbsPath;
        /// <summary>
        /// This is a short rather than a bool to keep the native 16-bit width, so test it against
        /// zero.
        /// </summary>
        public short mbLoggedIn;
    }
    public struct EdmFolderPermission
    {
        public int mlEdmRightFlag;
        public int mlFolderID;
        public int mlOwnerID;
        public EdmObjectType meOwnerType;
    }
    /// <summary>
    /// The values skip numbers and must stay equal to the native ones. Do not renumber them.
    /// </summary>
    public enum EdmObjectType
    {
        EdmObject_File = 1,
        EdmObject_Folder = 2,
        EdmObject_User = 7,
        EdmObject_UserGroup = 8,
    }
    public enum EdmUtility
    {
        EdmUtil_Search = 1,
        EdmUtil_BatchUpdate = 2,
        EdmUtil_WorkflowMgr = 4,
    }
    /// <summary>
    /// This is a flag enum, so rights combine with bitwise OR. The values are single bits.
    /// </summary>
    [Flags]
    public enum EdmSysRightFlags
    {
        EdmSysRight_EditAddins = 0x1,
        EdmSysRight_EditUserMgr = 0x4000,
    }
}
