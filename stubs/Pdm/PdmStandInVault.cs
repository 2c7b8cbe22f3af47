// Stand-in for a SOLIDWORKS PDM vault (these machines have no PDM server or client). Compiled into the tests.
// A folder on disk is the vault's local view; versions (file contents), check-outs, variables, references,
// dictionaries and search are kept in memory. References come from a manifest "<root>/.references" with
// tab-separated lines: parent (relative path), child, count, configuration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EPDM.Interop.epdm;

namespace Pdm.InMemory
{
    public sealed class PdmStandInVault : IEdmVault8, IEdmUserMgr10, IEdmVariableMgr5
    {
        internal const int E_NAME_ALREADY_EXISTS = unchecked((int)0x8004020F), E_NOT_LOCKED_BY_YOU = unchecked((int)0x80040210),
            E_FILE_IS_LOCKED = unchecked((int)0x80040211), E_FILE_NOT_FOUND = unchecked((int)0x80040213), E_VAULT_NOT_FOUND = unchecked((int)0x80040206);

        private readonly Dictionary<int, object> _objects = new Dictionary<int, object>();
        private readonly Dictionary<string, StandInFolder> _folders = new Dictionary<string, StandInFolder>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, StandInFile> _files = new Dictionary<string, StandInFile>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _variables = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, StandInDictionary> _dictionaries = new Dictionary<string, StandInDictionary>(StringComparer.OrdinalIgnoreCase);
        private readonly List<StandInUser> _users = new List<StandInUser>();
        internal readonly List<StandInGroup> Groups = new List<StandInGroup>();
        internal readonly List<(StandInFile Parent, StandInFile Child, int Count, string Config, int VersionRef)> Links = new List<(StandInFile, StandInFile, int, string, int)>();
        private int _nextId;
        private bool _loggedIn;

        public PdmStandInVault(string name, string root, string user = "engineer", bool admin = false)
        {
            Name = name;
            RootFolderPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            Me = new StandInUser(++_nextId, user, admin);
            _users.Add(Me);
            _objects[Me.ID] = Me;
            Root = Scan(RootFolderPath, null);
            var manifest = Path.Combine(RootFolderPath, ".references");
            if (File.Exists(manifest))
                foreach (var line in File.ReadAllLines(manifest).Where(l => l.Trim().Length > 0))
                {
                    var c = line.Split('\t');
                    var parent = FileAt(Path.Combine(RootFolderPath, c[0]));
                    var child = FileAt(Path.Combine(RootFolderPath, c[1]));
                    Links.Add((parent, child, c.Length > 2 ? int.Parse(c[2]) : 1, c.Length > 3 ? c[3] : "", child.CurrentVersion));
                }
        }

        public string Name { get; }
        public string RootFolderPath { get; }
        internal StandInFolder Root { get; }
        internal StandInUser Me { get; }

        internal int NewId() => ++_nextId;

        internal static string Key(string path)
            => Path.GetFullPath((path ?? "").Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);

        private StandInFolder Scan(string dir, StandInFolder parent)
        {
            var folder = Register(new StandInFolder(this, NewId(), dir, parent));
            foreach (var f in Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).StartsWith(".")).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                Register(new StandInFile(this, NewId(), folder, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                folder.Subs.Add(Scan(d, folder));
            return folder;
        }

        internal StandInFolder Register(StandInFolder f) { _objects[f.ID] = f; _folders[Key(f.LocalPath)] = f; return f; }

        internal StandInFile Register(StandInFile f)
        {
            _objects[f.ID] = f; _files[Key(f.Path)] = f; f.Folder.Files.Add(f);
            f.CheckIn("");
            return f;
        }

        /// <summary>The vault file at a local path (for setting up a test).</summary>
        public StandInFile FileAt(string path) { _files.TryGetValue(Key(path), out StandInFile f); return f; }

        internal int VariableId(string name)
        {
            if (!_variables.TryGetValue(name, out int id)) _variables[name] = id = NewId();
            return id;
        }

        internal IEnumerable<StandInFile> AllFiles => _files.Values;

        // ---------- IEdmVault5/7/8

        public void LoginAuto(string bsVaultName, int hParentWnd)
        {
            if (!string.Equals(bsVaultName, Name, StringComparison.OrdinalIgnoreCase))
                throw new COMException("Vault not found: " + bsVaultName, E_VAULT_NOT_FOUND);
            _loggedIn = true;
        }

        public bool IsLoggedIn => _loggedIn;
        public IEdmFolder5 RootFolder => Root;

        public IEdmObject5 GetObject(EdmObjectType eType, int lObjectID)
        {
            if (!_objects.TryGetValue(lObjectID, out object o)) throw new COMException("No object " + lObjectID, E_FILE_NOT_FOUND);
            bool ok = eType == EdmObjectType.EdmObject_File ? o is StandInFile : eType == EdmObjectType.EdmObject_Folder ? o is StandInFolder
                : eType == EdmObjectType.EdmObject_User ? o is StandInUser : o is StandInGroup;
            if (!ok) throw new COMException("No " + eType + " " + lObjectID, E_FILE_NOT_FOUND);
            return (IEdmObject5)o;
        }

        public IEdmFile5 GetFileFromPath(string bsFilePath, out IEdmFolder5 ppoRetParentFolder)
        {
            var f = FileAt(bsFilePath);
            ppoRetParentFolder = f?.Folder;
            return f;
        }

        public IEdmFolder5 GetFolderFromPath(string bsFolderPath)
        {
            _folders.TryGetValue(Key(bsFolderPath), out StandInFolder f);
            return f;
        }

        public string GetVaultNameFromPath(string bsPath)
        {
            var k = Key(bsPath);
            return k.Equals(RootFolderPath, StringComparison.OrdinalIgnoreCase)
                || k.StartsWith(RootFolderPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? Name : null;
        }

        public IEdmDictionary5 GetDictionary(string bsName, bool bCreateIfNew)
        {
            if (!_dictionaries.TryGetValue(bsName, out StandInDictionary d) && bCreateIfNew) _dictionaries[bsName] = d = new StandInDictionary();
            return d;
        }

        public object CreateUtility(EdmUtility eType)
        {
            // Only the search and batch-update utilities are made here, and any other EdmUtility
            // throws; PDM creates many more utility types.
            switch (eType)
            {
                case EdmUtility.EdmUtil_Search: return new StandInSearch(this);
                case EdmUtility.EdmUtil_BatchUpdate: return new StandInBatch(this);
                default: throw new COMException("Utility not available: " + eType, unchecked((int)0x80004001));
            }
        }

        public void GetVaultViews(out EdmViewInfo[] ppoRetViews, bool bOnlyLoggedIn)
        {
            // Only this one vault is listed here, or none when bOnlyLoggedIn is set before login;
            // PDM lists every vault view on the machine.
            ppoRetViews = bOnlyLoggedIn && !_loggedIn ? new EdmViewInfo[0]
                : new[] { new EdmViewInfo { mbsVaultName = Name, mbsPath = RootFolderPath, mbLoggedIn = (short)(_loggedIn ? 1 : 0) } };
        }

        // ---------- IEdmUserMgr5..10

        public IEdmPos5 GetFirstUserPosition() => new Cursor(_users);
        public IEdmUser5 GetNextUser(IEdmPos5 poPos) => Cursor.Next<IEdmUser5>(poPos);
        public IEdmUser5 GetLoggedInUser() => Me;
        public IEdmUserGroup5 GetUserGroup(ref object poIdOrName)
        {
            var key = poIdOrName;
            return Groups.FirstOrDefault(g => key is int id ? g.ID == id : string.Equals(g.Name, key as string, StringComparison.OrdinalIgnoreCase));
        }
        public IEdmPos5 GetFirstUserGroupPosition() => new Cursor(Groups);
        public IEdmUserGroup5 GetNextUserGroup(IEdmPos5 poPos) => Cursor.Next<IEdmUserGroup5>(poPos);

        /// <summary>Only recorded.</summary>
        public List<EdmFolderPermission> Permissions { get; } = new List<EdmFolderPermission>();
        public void SetFolderPermissions(EdmFolderPermission[] poPermissions) { Permissions.AddRange(poPermissions); }

        /// <summary>A group of users (for setting up a test).</summary>
        public void AddGroup(string name, bool withMe)
        {
            var g = new StandInGroup(NewId(), name);
            if (withMe) g.Users.Add(Me);
            Groups.Add(g); _objects[g.ID] = g;
        }

        // ---------- IEdmVariableMgr5

        public IEdmVariable5 GetVariable(ref object poIdOrName)
        {
            // Only a name finds a variable here, so an integer ID gives null; PDM's GetVariable
            // also accepts the variable's ID.
            var name = poIdOrName as string;
            return name != null && _variables.TryGetValue(name, out int id) ? new StandInVariable(id, name) : null;
        }

        internal string VariableName(int id) => _variables.FirstOrDefault(kv => kv.Value == id).Key;
    }

    /// <summary>Cursor of the EPDM enumerations: GetNextX(pos) returns the current item and advances.</summary>
    internal sealed class Cursor : IEdmPos5
    {
        private readonly IList _items;
        private int _i;
        public Cursor(IList items) { _items = items; }
        public bool IsNull => _i >= _items.Count;
        public static T Next<T>(IEdmPos5 pos) { var c = (Cursor)pos; return (T)c._items[c._i++]; }
    }

    internal sealed class StandInUser : IEdmUser8
    {
        private readonly bool _admin;
        public StandInUser(int id, string name, bool admin) { ID = id; Name = name; _admin = admin; }
        public int ID { get; }
        public string Name { get; }
        /// <summary>
        /// The full name is just the login name here; in PDM it is the full name set for the user
        /// in the vault, which can differ.
        /// </summary>
        public string FullName => Name;
        /// <summary>
        /// Every system right gives the same answer here, the admin flag from the constructor; PDM
        /// checks the one right asked for.
        /// </summary>
        public bool HasSysRight(EdmSysRightFlags eRight) => _admin;
    }

    internal sealed class StandInGroup : IEdmUserGroup5
    {
        public readonly List<StandInUser> Users = new List<StandInUser>();
        public StandInGroup(int id, string name) { ID = id; Name = name; }
        public int ID { get; }
        public string Name { get; }
        public IEdmPos5 GetFirstUserPosition() => new Cursor(Users);
        public IEdmUser5 GetNextUser(IEdmPos5 poPos) => Cursor.Next<IEdmUser5>(poPos);
    }

    internal sealed class StandInVariable : IEdmVariable5
    {
        public StandInVariable(int id, string name) { ID = id; Name = name; }
        public int ID { get; }
        public string Name { get; }
    }

    internal sealed class StandInDictionary : IEdmDictionary5
    {
        private readonly Dictionary<string, string> _d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool StringGetAt(string bsKey, out string pbsRetValue) => _d.TryGetValue(bsKey, out pbsRetValue);
        public void StringSetAt(string bsKey, string bsValue) { _d[bsKey] = bsValue; }
        public void StringRemoveAt(string bsKey) { _d.Remove(bsKey); }
    }

    internal sealed class StandInBatch : IEdmBatchUpdate2
    {
        private readonly PdmStandInVault _v;
        private readonly List<(int Folder, int Var, object Value)> _queue = new List<(int, int, object)>();
        public StandInBatch(PdmStandInVault v) { _v = v; }
        public void SetFolderVar(int lFolderID, int lVariableID, ref object poValue, int lEdmBatchFlags) { _queue.Add((lFolderID, lVariableID, poValue)); }
        public int CommitUpdate(out EdmBatchError2[] ppoRetErrors, object poCallback)
        {
            var errors = new List<EdmBatchError2>();
            foreach (var q in _queue)
            {
                var name = _v.VariableName(q.Var);
                var folder = (StandInFolder)_v.GetObject(EdmObjectType.EdmObject_Folder, q.Folder);
                if (name == null) { errors.Add(new EdmBatchError2 { mlFolderID = q.Folder, mlVariableID = q.Var, mlErrorCode = PdmStandInVault.E_FILE_NOT_FOUND }); continue; }
                folder.Vars[name] = q.Value;
            }
            _queue.Clear();
            ppoRetErrors = errors.ToArray();
            return errors.Count;
        }
    }

    /// <summary>File names LIKE a pattern (% any, _ one character), from a folder, optionally recursive.</summary>
    internal sealed class StandInSearch : IEdmSearch5
    {
        private readonly PdmStandInVault _v;
        private List<StandInFile> _hits;
        private int _next;
        public StandInSearch(PdmStandInVault v) { _v = v; }
        public string FileName { get; set; }
        public int StartFolderID { get; set; }
        public bool Recursive { get; set; }
        public bool FindFiles { get; set; } = true;
        public bool FindFolders { get; set; }

        public IEdmSearchResult5 GetFirstResult()
        {
            var rx = new Regex("^" + Regex.Escape(FileName ?? "%").Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
            var start = StartFolderID > 0 ? (StandInFolder)_v.GetObject(EdmObjectType.EdmObject_Folder, StartFolderID) : _v.Root;
            // FindFolders is ignored, so folders are never returned, and only the file name is
            // matched; PDM's search returns folders when asked and can also match on variables and
            // other conditions.
            _hits = !FindFiles ? new List<StandInFile>() : _v.AllFiles.Where(f => rx.IsMatch(f.Name) && (f.Folder == start || Recursive && f.Folder.IsUnder(start)))
                .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
            _next = 0;
            return GetNextResult();
        }

        public IEdmSearchResult5 GetNextResult() => _hits != null && _next < _hits.Count ? new StandInSearchResult(_hits[_next++]) : null;
    }

    internal sealed class StandInSearchResult : IEdmSearchResult5
    {
        private readonly StandInFile _f;
        public StandInSearchResult(StandInFile f) { _f = f; }
        public int ID => _f.ID;
        public int ParentFolderID => _f.Folder.ID;
        public string Path => _f.Path;
        public int Version => _f.CurrentVersion;
        public string StateName => _f.State;
        public string LockedByUserName => _f.LockedBy?.Name ?? "";
    }
}
