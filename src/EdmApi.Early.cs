/*
 * Declares early-bound .NET views of COM interfaces from a document-vault library, so managed code
 * can open a vault, search folders, read search results, and walk users, groups, workflows and
 * states. Each interface carries a Guid that serves as its interface ID when a COM object is cast
 * to it. ComImport with InternalCall methods means the runtime, not managed code, supplies every
 * body. Most lists are walked through position objects: a GetFirst...Position or GetHeadPosition
 * call yields an IEdmPos5, which is then handed to the matching GetNext... method. Strings cross
 * as BSTRs and interface returns as COM interface pointers.
 */
namespace EPDM.Interop.epdm
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Search settings are read-write properties on the same object that hands out results, so the
    /// settings and the result calls share one object's state.
    /// </summary>
    [Guid("DF0EDC59-1AD6-401A-B332-70C10318E263")]
    [ComImport]
    public interface IEdmSearch5
    {
        /// <summary>
        /// The setter's [In] BStr marshaling allocates a BSTR from the .NET string for the call,
        /// and the getter converts the returned BSTR back into a .NET string.
        /// </summary>
        [DispId(2)]
        string FileName { [MethodImpl(MethodImplOptions.InternalCall), DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(2)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// StartFolderID is a 32-bit folder ID, the same int type that
        /// IEdmSearchResult5.ParentFolderID returns and IEdmVault5.GetObject accepts.
        /// </summary>
        [DispId(4)]
        int StartFolderID { [MethodImpl(MethodImplOptions.InternalCall), DispId(4)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(4)] [param: In] set; }

        [DispId(5)]
        bool Recursive { [MethodImpl(MethodImplOptions.InternalCall), DispId(5)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(5)] [param: In] set; }

        [DispId(6)]
        bool FindFiles { [MethodImpl(MethodImplOptions.InternalCall), DispId(6)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(6)] [param: In] set; }

        [DispId(7)]
        bool FindFolders { [MethodImpl(MethodImplOptions.InternalCall), DispId(7)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(7)] [param: In] set; }

        /// <summary>
        /// Results are fetched without an IEdmPos5 token, unlike the other list walks here, so
        /// progress through them is kept by the search object itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmSearchResult5 GetFirstResult();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmSearchResult5 GetNextResult();
    }
    /// <summary>
    /// Deriving from IEdmObject5 lets a result go wherever that base type is expected, and its int
    /// ID and ParentFolderID can be passed to IEdmVault5.GetObject.
    /// </summary>
    [Guid("EFC0A883-C935-4D9D-95BC-D4289BDA0B75")]
    [ComImport]
    public interface IEdmSearchResult5 : IEdmObject5
    {
        [DispId(1)]
        int ID { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] get; }

        [DispId(7)]
        int ParentFolderID { [MethodImpl(MethodImplOptions.InternalCall), DispId(7)] get; }

        /// <summary>
        /// Path, StateName and LockedByUserName each return a BSTR, which the marshaler copies into
        /// a .NET string and then frees.
        /// </summary>
        [DispId(8)]
        string Path { [MethodImpl(MethodImplOptions.InternalCall), DispId(8)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(11)]
        int Version { [MethodImpl(MethodImplOptions.InternalCall), DispId(11)] get; }

        [DispId(12)]
        string StateName { [MethodImpl(MethodImplOptions.InternalCall), DispId(12)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(14)]
        string LockedByUserName { [MethodImpl(MethodImplOptions.InternalCall), DispId(14)] [return: MarshalAs(UnmanagedType.BStr)] get; }


    }
    [Guid("2A63A9B1-DA96-4E66-B50F-6A279EF9878C")]
    [ComImport]
    public interface IEdmState5 : IEdmObject5
    {
        [DispId(4)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        
    }
    /// <summary>
    /// Name is declared again with new and the same DispId 4, hiding IEdmState5.Name, so access
    /// through an IEdmState6 reference binds here; IEdmWorkflow6.GetNextState returns this type.
    /// </summary>
    [Guid("A8D54BE9-1EFE-43FA-BED8-25C45467E2FE")]
    [ComImport]
    public interface IEdmState6 : IEdmState5
    {
        [DispId(4)]
        new string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    }
    /// <summary>
    /// To walk the list, pass the IEdmPos5 from GetHeadPosition into GetNext, which returns each
    /// entry as a string.
    /// </summary>
    [Guid("AAFEA179-C9AE-4032-81C4-2AFCAA67B81A")]
    [ComImport]
    public interface IEdmStrLst5
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmPos5 GetHeadPosition();
        [DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetNext([In, MarshalAs(UnmanagedType.Interface)] IEdmPos5 poPos);
    }
    /// <summary>
    /// ID and Name are read-only identity values, and HasSysRight takes one EdmSysRightFlags value
    /// and returns a bool.
    /// </summary>
    [Guid("9F0EDBAF-8E2E-498A-8C7C-D335F275EDEE")]
    [ComImport]
    public interface IEdmUser5 : IEdmObject5
    {
        [DispId(1)]
        int ID { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] get; }

        [DispId(4)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [MethodImpl(MethodImplOptions.InternalCall), DispId(9)]
        bool HasSysRight([In] EdmSysRightFlags eRight);
    }
    [Guid("C9DB8377-6FD2-4FC8-A00D-AACAAFDD27CF")]
    [ComImport]
    public interface IEdmUser8 : IEdmUser7
    {
        [DispId(10)]
        string FullName { [MethodImpl(MethodImplOptions.InternalCall), DispId(10)] [return: MarshalAs(UnmanagedType.BStr)] get; }


    }
    /// <summary>
    /// Group members are walked with GetFirstUserPosition and then GetNextUser, which returns
    /// IEdmUser5, the same type the user managers return.
    /// </summary>
    [Guid("643D9811-E60C-4B2E-88B6-7C1F6C9ACF83")]
    [ComImport]
    public interface IEdmUserGroup5 : IEdmObject5
    {
        [DispId(1)]
        int ID { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] get; }

        [DispId(4)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [MethodImpl(MethodImplOptions.InternalCall), DispId(8)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmPos5 GetFirstUserPosition();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(9)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmUser5 GetNextUser([In, MarshalAs(UnmanagedType.Interface)] IEdmPos5 poPos);
    }
    /// <summary>
    /// Every member except SetFolderPermissions is declared again with new, hiding the inherited
    /// member of the same name, so calls through an IEdmUserMgr10 reference bind to these
    /// declarations.
    /// </summary>
    [Guid("443168F7-D42C-4438-82BF-E22F2B5A1822")]
    [ComImport]
    public interface IEdmUserMgr10 : IEdmUserMgr9
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        new IEdmPos5 GetFirstUserPosition();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        new IEdmUser5 GetNextUser([In, MarshalAs(UnmanagedType.Interface)] IEdmPos5 poPos);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        new IEdmUser5 GetLoggedInUser();
        [DispId(6), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        new IEdmPos5 GetFirstUserGroupPosition();
        [DispId(7), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        new IEdmUserGroup5 GetNextUserGroup([In, MarshalAs(UnmanagedType.Interface)] IEdmPos5 poPos);

        /// <summary>
        /// The permission array is passed [In] only; an array parameter on a COM interop method
        /// crosses as a SAFEARRAY by default.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(12)]
        void SetFolderPermissions([In] EdmFolderPermission[] poPermissions);
    }
    /// <summary>
    /// Users and groups each have their own position walk, and GetUserGroup fetches one group
    /// directly.
    /// </summary>
    [Guid("C1838CD4-4DBB-4926-965A-BE5F1ADB2544")]
    [ComImport]
    public interface IEdmUserMgr5
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmPos5 GetFirstUserPosition();
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IEdmUser5 GetNextUser([In, MarshalAs(UnmanagedType.Interface)] IEdmPos5 poPos);
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IEdmUser5 GetLoggedInUser();
        /// <summary>
        /// poIdOrName is a ref object marshaled as a VARIANT, so it can hold an int or a string;
        /// because it is ref, the caller must pass a variable, and the callee can replace its
        /// value.
        /// </summary>
        [DispId(5)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmUserGroup5 GetUserGroup([In, MarshalAs(UnmanagedType.Struct)] ref object poIdOrName);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(6)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmPos5 GetFirstUserGroupPosition();
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(7)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IEdmUserGroup5 GetNextUserGroup([In, MarshalAs(UnmanagedType.Interface)] IEdmPos5 poPos);
    }
    [Guid("0A13B4DD-005C-4E78-A674-3CEFBA12A0F6")]
    [ComImport]
    public interface IEdmVariableMgr5
    {
        /// <summary>
        /// GetVariable uses the same VARIANT-by-ref convention as IEdmUserMgr5.GetUserGroup: put
        /// the ID or name in an object variable and pass it by ref.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmVariable5 GetVariable([In, MarshalAs(UnmanagedType.Struct)] ref object poIdOrName);
    }
    [Guid("11AD8C69-12EA-4C9D-B20B-8C6D43B735AC")]
    [ComImport]
    public interface IEdmVault5
    {
        /// <summary>
        /// The parent window is a plain 32-bit int, so a window handle must be converted to int
        /// before the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void LoginAuto([In, MarshalAs(UnmanagedType.BStr)] string bsVaultName, [In] int hParentWnd);
        [DispId(3)]
        bool IsLoggedIn { [MethodImpl(MethodImplOptions.InternalCall), DispId(3)] get; }

        [DispId(6)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(6)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(7)]
        IEdmFolder5 RootFolder { [MethodImpl(MethodImplOptions.InternalCall), DispId(7)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// The return type is the base IEdmObject5, so callers cast to the interface that matches
        /// eType; casting a COM object runs QueryInterface with that interface's Guid.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(12)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmObject5 GetObject([In] EdmObjectType eType, [In] int lObjectID);

        /// <summary>
        /// ppoRetParentFolder is marked Optional but is still written as out in C#, and it receives
        /// an IEdmFolder5.
        /// </summary>
        [DispId(0x10), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmFile5 GetFileFromPath([In, MarshalAs(UnmanagedType.BStr)] string bsFilePath, [MarshalAs(UnmanagedType.Interface), Optional] out IEdmFolder5 ppoRetParentFolder);
        [DispId(0x11), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmFolder5 GetFolderFromPath([In, MarshalAs(UnmanagedType.BStr)] string bsFolderPath);

        [DispId(24)]
        string RootFolderPath { [MethodImpl(MethodImplOptions.InternalCall), DispId(24)] [return: MarshalAs(UnmanagedType.BStr)] get; }


    }
    /// <summary>
    /// The new declarations hide IEdmVault6 members of the same names, so calls through an
    /// IEdmVault7 reference bind to these.
    /// </summary>
    [Guid("B5D65607-3FF0-40EB-8086-54A1C9E2F4AD")]
    [ComImport]
    public interface IEdmVault7 : IEdmVault6
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        [return: MarshalAs(UnmanagedType.BStr)]
        new string GetVaultNameFromPath([In, MarshalAs(UnmanagedType.BStr)] string bsPath);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
        [return: MarshalAs(UnmanagedType.Interface)]
        new IEdmDictionary5 GetDictionary([In, MarshalAs(UnmanagedType.BStr)] string bsName, [In] bool bCreateIfNew);
        /// <summary>
        /// CreateUtility returns an IDispatch pointer typed as object, which the caller casts to
        /// the interface for the requested EdmUtility kind.
        /// </summary>
        [DispId(0x1c), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        new object CreateUtility([In] EdmUtility eType);
    }
    [Guid("9658BBDE-11F6-46B8-9A0B-06786D63B5C3")]
    [ComImport]
    public interface IEdmVault8 : IEdmVault7
    {
        /// <summary>
        /// ppoRetViews comes back as a SAFEARRAY of EdmViewInfo structs, copied into a new .NET
        /// array; bOnlyLoggedIn crosses as a VARIANT_BOOL.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(30)]
        void GetVaultViews(out EdmViewInfo[] ppoRetViews, [In] bool bOnlyLoggedIn);
    }
    [Guid("2896E6F2-2165-40F6-8745-E3BABE0BF758")]
    [ComImport]
    public interface IEdmVersion5
    {
        /// <summary>
        /// VersionDate is a VARIANT unmarshaled to object, so callers must check or convert its
        /// runtime type before using it.
        /// </summary>
        [DispId(12)]
        object VersionDate { [MethodImpl(MethodImplOptions.InternalCall), DispId(12)] [return: MarshalAs(UnmanagedType.Struct)] get; }
    }
    /// <summary>
    /// States are walked with GetFirstStatePosition and GetNextState, which returns IEdmState6
    /// rather than IEdmState5.
    /// </summary>
    [Guid("924D8A94-7FD8-47B5-A9BB-9C54E9FAA09C")]
    [ComImport]
    public interface IEdmWorkflow6 : IEdmObject5
    {
        [DispId(8)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmPos5 GetFirstStatePosition();
        [DispId(9), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmState6 GetNextState([In, MarshalAs(UnmanagedType.Interface)] IEdmPos5 poPos);
    }
    /// <summary>
    /// Workflows are walked the same way, and each IEdmWorkflow6 then yields its states, which
    /// gives a two-level walk.
    /// </summary>
    [Guid("312A1BE2-7863-4591-BF7F-A57CD9167BDB")]
    [ComImport]
    public interface IEdmWorkflowMgr6
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmPos5 GetFirstWorkflowPosition();
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEdmWorkflow6 GetNextWorkflow([In, MarshalAs(UnmanagedType.Interface)] IEdmPos5 poPos);
    }
    /// <summary>
    /// Only ID is declared here; IEdmVariableMgr5.GetVariable returns this type.
    /// </summary>
    [Guid("E0BF2F46-4C4D-498B-92C0-B26EEBD34E64")]
    [ComImport]
    public interface IEdmVariable5 : IEdmObject5
    {
        [DispId(1)]
        int ID { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] get; }
    }
}
