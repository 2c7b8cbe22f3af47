// Stand-in for a SOLIDWORKS PDM vault (tests only): folders, files with versions and check-out, variables, references.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace Pdm.InMemory
{
    public sealed class StandInFolder : IEdmFolder6, IEdmEnumeratorVariable5
    {
        private readonly PdmStandInVault _v;
        internal readonly List<StandInFolder> Subs = new List<StandInFolder>();
        internal readonly List<StandInFile> Files = new List<StandInFile>();
        internal readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal StandInFolder(PdmStandInVault v, int id, string path, StandInFolder parent)
        {
            _v = v; ID = id; LocalPath = path; Parent = parent;
        }

        public int ID { get; }
        public string LocalPath { get; }
        public string Name => Parent == null ? _v.Name : Path.GetFileName(LocalPath);
        internal StandInFolder Parent { get; }
        public IEdmFolder5 ParentFolder => Parent;

        internal bool IsUnder(StandInFolder ancestor)
        {
            for (var f = this; f != null; f = f.Parent) if (f == ancestor) return true;
            return false;
        }

        public IEdmPos5 GetFirstSubFolderPosition() => new Cursor(Subs);
        public IEdmFolder5 GetNextSubFolder(IEdmPos5 poPosition) => Cursor.Next<IEdmFolder5>(poPosition);
        public IEdmPos5 GetFirstFilePosition() => new Cursor(Files);
        public IEdmFile5 GetNextFile(IEdmPos5 poPosition) => Cursor.Next<IEdmFile5>(poPosition);
        public IEdmFolder5 GetSubFolder(string bsFolderName) => Subs.FirstOrDefault(s => string.Equals(s.Name, bsFolderName, StringComparison.OrdinalIgnoreCase));
        public IEdmFile5 GetFile(string bsFileName) => Files.FirstOrDefault(f => string.Equals(f.Name, bsFileName, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Always throws a COMException in this stub; the PDM API returns the folder's data card
        /// for the given extension.
        /// </summary>
        public IEdmCard5 GetCard(string bsExtension) => throw new COMException("No card designer in the stand-in", unchecked((int)0x80004001));

        public int AddFile(int lParentWnd, string bsSrcPath, string bsNewFileName = "", int lEdmAddFlags = 0)
        {
            var name = string.IsNullOrEmpty(bsNewFileName) ? Path.GetFileName(bsSrcPath) : bsNewFileName;
            if (GetFile(name) != null) throw new COMException("Name already exists: " + name, PdmStandInVault.E_NAME_ALREADY_EXISTS);
            var target = Path.Combine(LocalPath, name);
            if (PdmStandInVault.Key(bsSrcPath) != PdmStandInVault.Key(target)) File.Copy(bsSrcPath, target);
            return _v.Register(new StandInFile(_v, _v.NewId(), this, name)).ID;
        }

        public IEdmFolder5 AddFolder(int lParentWnd, string bsFolderName, EdmFolderData poData)
        {
            if (GetSubFolder(bsFolderName) != null) throw new COMException("Name already exists: " + bsFolderName, PdmStandInVault.E_NAME_ALREADY_EXISTS);
            var path = Path.Combine(LocalPath, bsFolderName);
            Directory.CreateDirectory(path);
            var f = _v.Register(new StandInFolder(_v, _v.NewId(), path, this));
            Subs.Add(f);
            return f;
        }

        // card variables of the folder
        public bool GetVar(string bsVarName, string bsCfgName, out object poRetValue) => Vars.TryGetValue(bsVarName, out poRetValue);

        public void SetVar(string bsVarName, string bsCfgName, ref object poValue, bool bOnlyIfPartOfCard = false)
        {
            _v.VariableId(bsVarName);
            Vars[bsVarName] = poValue;
        }
    }

    public sealed class StandInFile : IEdmFile5, IEdmEnumeratorVersion5
    {
        private readonly PdmStandInVault _v;
        internal readonly List<(byte[] Content, DateTime Date, string Comment)> Versions = new List<(byte[], DateTime, string)>();
        internal readonly List<StandInRevision> Revisions = new List<StandInRevision>();
        /// <summary>Variables per configuration ("@" is the file itself).</summary>
        internal readonly Dictionary<string, Dictionary<string, object>> Vars = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        internal StandInFile(PdmStandInVault v, int id, StandInFolder folder, string name)
        {
            _v = v; ID = id; Folder = folder; Name = name;
        }

        public int ID { get; }
        public string Name { get; }
        internal StandInFolder Folder { get; }
        internal string Path => System.IO.Path.Combine(Folder.LocalPath, Name);
        internal int LocalVersion { get; private set; }
        internal StandInUser LockedBy { get; private set; }
        public string State { get; set; } = "Work in progress";
        public string Revision { get; set; } = "";

        /// <summary>
        /// Does nothing in this stub; in the PDM API, Refresh reloads the file's data from the
        /// vault.
        /// </summary>
        public void Refresh() { }
        public IEdmPos5 GetFirstFolderPosition() => new Cursor(new[] { Folder });
        public IEdmFolder5 GetNextFolder(IEdmPos5 poPosition) => Cursor.Next<IEdmFolder5>(poPosition);
        public string GetLocalPath(int lParentFolderID) => Path;

        /// <summary>Writes a version (0: the latest) to the local view, or to another path/folder.</summary>
        public void GetFileCopy(int lParentWnd, ref object poVersionNoOrRevisionName, ref object poPathOrFolderID, int lEdmGetFlags = 1, string bsNewName = "")
        {
            int version = poVersionNoOrRevisionName is int n && n > 0 && n <= CurrentVersion ? n : CurrentVersion;
            var target = poPathOrFolderID is string s && s.Length > 0 ? s
                : poPathOrFolderID is int fid && fid > 0 && fid != Folder.ID ? System.IO.Path.Combine(((IEdmFolder5)_v.GetObject(EdmObjectType.EdmObject_Folder, fid)).LocalPath, Name)
                : Path;
            bool local = PdmStandInVault.Key(target) == PdmStandInVault.Key(Path);
            if (local && LockedBy == _v.Me) return;   // never overwrite the user's checked-out copy
            Write(target, Versions[version - 1].Content);
            if (local) LocalVersion = version;
        }

        private static void Write(string path, byte[] content)
        {
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
            File.WriteAllBytes(path, content);
            File.SetAttributes(path, FileAttributes.ReadOnly);
        }

        public void LockFile(int lParentFolderID, int lParentWnd, int lEdmLockFlags = 0)
        {
            if (LockedBy != null) throw new COMException(Name + " is checked out by " + LockedBy.Name, PdmStandInVault.E_FILE_IS_LOCKED);
            if (!File.Exists(Path) || LocalVersion < CurrentVersion) Write(Path, Versions[CurrentVersion - 1].Content);
            LocalVersion = CurrentVersion;
            LockedBy = _v.Me;
            LockedOnComputer = Environment.MachineName;
            File.SetAttributes(Path, FileAttributes.Normal);
        }

        public void UnlockFile(int lParentWnd, string bsComment, int lEdmUnlockFlags, object poIEdmRefCallback)
        {
            if (LockedBy != _v.Me) throw new COMException(Name + " is not checked out by you", PdmStandInVault.E_NOT_LOCKED_BY_YOU);
            CheckIn(bsComment);
        }

        internal void CheckIn(string comment)
        {
            Versions.Add((File.ReadAllBytes(Path), DateTime.Now, comment ?? ""));
            LocalVersion = CurrentVersion;
            LockedBy = null;
            LockedOnComputer = null;
            File.SetAttributes(Path, FileAttributes.ReadOnly);
        }

        public void UndoLockFile(int lParentWnd, bool bGetLatestVersion = true)
        {
            if (LockedBy != _v.Me) throw new COMException(Name + " is not checked out by you", PdmStandInVault.E_NOT_LOCKED_BY_YOU);
            LockedBy = null;
            LockedOnComputer = null;
            if (bGetLatestVersion) { Write(Path, Versions[CurrentVersion - 1].Content); LocalVersion = CurrentVersion; }
        }

        public IEdmState5 CurrentState => new StandInState(State);
        /// <summary>
        /// Ignores lParentFolderID and lVersionNo and always roots the tree at the current version
        /// with a count of 1, unlike the PDM API, which builds the tree for the requested version.
        /// </summary>
        public IEdmReference5 GetReferenceTree(int lParentFolderID, int lVersionNo = 0) => new StandInReference(_v, this, 1, "", CurrentVersion);
        public bool IsLocked => LockedBy != null;
        public IEdmUser5 LockedByUser => LockedBy;
        public string LockedOnComputer { get; private set; }
        public string CurrentRevision => Revision;
        public int CurrentVersion => Versions.Count;
        public int LockedByUserID => LockedBy?.ID ?? 0;
        public IEdmEnumeratorVariable5 GetEnumeratorVariable(string bsOptionalPath) => new StandInFileVars(_v, this);
        public int GetLocalVersionNo(ref object poPathOrFolderID) => File.Exists(Path) ? LocalVersion : -1;

        public EdmStrLst5 GetConfigurations(ref object poVersionNoOrRevisionName)
            => new StandInStrLst(new[] { "@" }.Concat(Vars.Keys.Where(k => k != "@" && k != "")).ToList());

        public IEdmVersion5 GetVersion(int lVersionNo)
        {
            if (lVersionNo < 1 || lVersionNo > CurrentVersion) throw new COMException("No version " + lVersionNo, PdmStandInVault.E_FILE_NOT_FOUND);
            return new StandInVersion(Versions[lVersionNo - 1].Date);
        }

        public IEdmPos5 GetFirstRevisionPosition() => new Cursor(Revisions);
        public IEdmRevision5 GetNextRevision(IEdmPos5 poPos) => Cursor.Next<IEdmRevision5>(poPos);
    }

    internal sealed class StandInFileVars : IEdmEnumeratorVariable8
    {
        private readonly PdmStandInVault _v;
        private readonly StandInFile _f;
        public StandInFileVars(PdmStandInVault v, StandInFile f) { _v = v; _f = f; }

        private static string Cfg(string c) => string.IsNullOrEmpty(c) ? "@" : c;

        public bool GetVar(string bsVarName, string bsCfgName, out object poRetValue)
        {
            poRetValue = null;
            return _f.Vars.TryGetValue(Cfg(bsCfgName), out var vars) && vars.TryGetValue(bsVarName, out poRetValue);
        }

        public void SetVar(string bsVarName, string bsCfgName, ref object poValue, bool bOnlyIfPartOfCard = false)
        {
            _v.VariableId(bsVarName);
            if (!_f.Vars.TryGetValue(Cfg(bsCfgName), out var vars)) _f.Vars[Cfg(bsCfgName)] = vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            vars[bsVarName] = poValue;
        }

        /// <summary>
        /// Reads the same in-memory values as GetVar; in the PDM API this reads from the database
        /// instead of the local file.
        /// </summary>
        public bool GetVarFromDb(string bsVarName, string bsCfgName, out object poRetValue) => GetVar(bsVarName, bsCfgName, out poRetValue);
        /// <summary>
        /// Does nothing in this stub; in the PDM API, CloseFile closes the file and, with bFlush,
        /// writes the pending variable changes.
        /// </summary>
        public void CloseFile(bool bFlush) { }
    }

    /// <summary>A node of a reference tree: the file, how often and in which configuration its parent uses it.</summary>
    internal sealed class StandInReference : IEdmReference10
    {
        private readonly PdmStandInVault _v;
        private readonly StandInFile _f;

        public StandInReference(PdmStandInVault v, StandInFile f, int count, string config, int versionRef)
        {
            _v = v; _f = f; RefCount = count; RefConfiguration = config; VersionRef = versionRef;
        }

        public int FileID => _f.ID;
        public int FolderID => _f.Folder.ID;
        public int VersionRef { get; }
        public string FoundPath => _f.Path;
        public string Name => _f.Name;
        public IEdmFile5 File => _f;
        public IEdmFolder5 Folder => _f.Folder;
        public int RefCount { get; }
        public string RefConfiguration { get; }

        private Cursor Children() => new Cursor(_v.Links.Where(l => l.Parent == _f).Select(l => new StandInReference(_v, l.Child, l.Count, l.Config, l.VersionRef)).ToList());
        private Cursor Parents() => new Cursor(_v.Links.Where(l => l.Child == _f).Select(l => new StandInReference(_v, l.Parent, l.Count, l.Config, l.Parent.CurrentVersion)).ToList());

        /// <summary>
        /// Lists every stored link of the file and ignores the project name, the flags and
        /// lVersion, which the PDM API takes into account.
        /// </summary>
        public IEdmPos5 GetFirstChildPosition(ref string pbsProjectName, bool bIsTopParent, bool bPermitReadLocal, int lVersion = 0) => Children();
        public IEdmPos5 GetFirstChildPosition2(ref string pbsProjectName, bool bIsTopParent, bool bPermitReadLocal, int lEdmRefFlags, int lVersion = 0) => Children();
        public IEdmReference5 GetNextChild(IEdmPos5 poPos) => Cursor.Next<IEdmReference5>(poPos);
        public IEdmPos5 GetFirstParentPosition(int lVersionOrZero, bool bGetAllParentVersions) => Parents();
        public IEdmPos5 GetFirstParentPosition2(int lVersionOrZero, bool bGetAllParentVersions, int lEdmRefFlags) => Parents();
        public IEdmReference5 GetNextParent(IEdmPos5 poPos) => Cursor.Next<IEdmReference5>(poPos);
    }

    internal sealed class StandInState : IEdmState6
    {
        public StandInState(string name) { Name = name; }
        public string Name { get; }
    }

    internal sealed class StandInVersion : IEdmVersion5
    {
        public StandInVersion(DateTime date) { VersionDate = date; }
        public object VersionDate { get; }
    }

    internal sealed class StandInRevision : IEdmRevision5
    {
        public int VersionNo { get; set; }
        public object Time { get; set; }
    }

    internal sealed class StandInStrLst : EdmStrLst5
    {
        private readonly List<string> _items;
        public StandInStrLst(List<string> items) { _items = items; }
        public IEdmPos5 GetHeadPosition() => new Cursor(_items);
        public string GetNext(IEdmPos5 poPos) => Cursor.Next<string>(poPos);
    }
}
