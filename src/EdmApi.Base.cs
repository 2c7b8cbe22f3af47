namespace EPDM.Interop.epdm
{
    using System;
    using System.Runtime.InteropServices;

    // The EPDM base interfaces, coclass interfaces, enums and structs the
    // declarations beside this file lean on. Only what the add-in reaches.

    public interface IEdmObject5 { }

    public interface IEdmCard5 : IEdmObject5 { }

    public interface IEdmDictionary5 { }

    public interface EdmStrLst5 : IEdmStrLst5 { }

    public interface IEdmVault6 : IEdmVault5 { }

    public interface IEdmUser7 : IEdmUser5 { }

    public interface IEdmUserMgr9 : IEdmUserMgr5 { }

    public interface IEdmReference6 : IEdmReference5 { }

    public interface IEdmReference9 : IEdmReference7 { }

    public interface IEdmEnumeratorVariable7 : IEdmEnumeratorVariable5 { }

    public enum EdmObjectType
    {
        EdmObject_Invalid = 0,
        EdmObject_File = 1,
        EdmObject_Folder = 2,
        EdmObject_User = 6,
        EdmObject_UserGroup = 7,
    }

    [Flags]
    public enum EdmSysRightFlags
    {
        EdmSysRight_None = 0,
        EdmSysRight_EditUsers = 1,
        EdmSysRight_EditFolders = 2,
    }

    public enum EdmUtility
    {
        EdmUtil_BatchUpdate = 1,
        EdmUtil_BatchGet = 9,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct EdmFolderData
    {
        public int mlEdmFolderDataFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct EdmFolderPermission
    {
        public int mlFolderID;
        public int mlOwnerID;
        public int mlEdmRightFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct EdmViewInfo
    {
        [MarshalAs(UnmanagedType.BStr)] public string mbsVaultName;
        [MarshalAs(UnmanagedType.BStr)] public string mbsPath;
        public int mlWindowHandle;
    }
}
