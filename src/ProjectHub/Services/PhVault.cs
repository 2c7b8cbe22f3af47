/*
 * Wraps the PDM client API for ProjectHub. It lists the local vault views, logs in, reads file
 * facts such as state, lock holder and versions, and searches by a name pattern. It copies latest
 * versions together with their references, converts between vault-relative and full paths, and
 * resolves the user's ProjectHub role from PhSettings. Many lookups catch client exceptions and
 * fall back to null, empty text or zero, so one unreadable file or property does not stop the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Logging;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>A vault view of this computer (local view of a PDM vault).</summary>
    internal sealed class PhVaultView
    {
        public string Name { get; set; }
        public bool LoggedIn { get; set; }
        public override string ToString() { return Name; }
    }

    /// <summary>The vault facade of ProjectHub: views, login, file facts, search, get latest.</summary>
    internal static class PhVault
    {
        /// <summary>The vault views of this computer; none when the PDM client is missing.</summary>
        public static List<PhVaultView> Views()
        {
            try
            {
                EdmViewInfo[] views;
                ((IEdmVault8)PdmFiles.CreateVault()).GetVaultViews(out views, false);
                // A null array from the client becomes an empty list; views are sorted by name,
                // ignoring case.
                return (views ?? new EdmViewInfo[0])
                    .Select(v => new PhVaultView { Name = v.mbsVaultName, LoggedIn = v.mbLoggedIn != 0 })
                    .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                Log.Warn("PDM vault views: " + ex.Message);
                return new List<PhVaultView>();
            }
        }

        public static IEdmVault5 Connect(string name, int hwnd)
        {
            var v = PdmFiles.CreateVault();
            // The window handle is stored in PdmFiles.ParentWindow only after LoginAuto returns.
            v.LoginAuto(name, hwnd);
            PdmFiles.ParentWindow = hwnd;
            return v;
        }

        public static PhVaultItem Describe(IEdmFile5 f, int folderId)
        {
            // StateName and LockedBy catch their own errors, so only the ID and path reads can
            // throw here.
            var it = new PhVaultItem { Id = f.ID, FolderId = folderId, Path = f.GetLocalPath(folderId), State = StateName(f), CheckedOutBy = LockedBy(f) };
            // Each version fact is read in its own try, so one failing property keeps its default
            // (0 or null) without losing the others.
            try { it.Revision = f.CurrentRevision; } catch { }
            try { it.Version = f.CurrentVersion; } catch { }
            // The folder id goes in by ref as an object; a negative local version number is stored
            // as 0.
            try { object fid = folderId; it.LocalVersion = Math.Max(0, f.GetLocalVersionNo(ref fid)); } catch { }
            return it;
        }

        /// <summary>Copies the latest version to the local view; with references, the files it uses too.</summary>
        public static void GetLatest(IEdmFile5 f, int folderId, bool withReferences, int hwnd)
        {
            // Version 0 requests the latest version, as the summary states; the folder is passed
            // by ref as an object.
            object version = 0, folder = folderId;
            f.GetFileCopy(hwnd, ref version, ref folder);
            // seen starts with the top file, so a reference that points back to it is not copied
            // again.
            if (withReferences) GetReferences(f, folderId, hwnd, new HashSet<int> { f.ID });
        }

        private static void GetReferences(IEdmFile5 f, int folderId, int hwnd, HashSet<int> seen)
        {
            foreach (var r in PdmRefs.Children(f, folderId))
            {
                // Add returns false for a file already copied, which stops cycles and repeats;
                // e.g. an assembly that uses one part twice copies it once.
                if (r == null || r.FileID <= 0 || !seen.Add(r.FileID)) continue;
                object version = 0, folder = r.FolderID;
                r.File.GetFileCopy(hwnd, ref version, ref folder);
                // Walks references depth first, reading each child's own references in the folder
                // the reference points to.
                GetReferences(r.File, r.FolderID, hwnd, seen);
            }
        }

        public static IEdmFile5 FileFromPath(IEdmVault5 v, string path, out IEdmFolder5 folder)
        {
            folder = null;
            if (v == null || string.IsNullOrEmpty(path)) return null;
            // Any lookup failure counts as not found, and folder is reset to null, so the out
            // value is never partly set.
            try { return v.GetFileFromPath(path, out folder); }
            catch { folder = null; return null; }
        }

        public static IEdmFolder5 FolderFromPath(IEdmVault5 v, string path)
        {
            if (v == null || string.IsNullOrEmpty(path)) return null;
            // The trailing backslash is removed, so "C:\V\P\" and "C:\V\P" find the same folder.
            try { return v.GetFolderFromPath(path.TrimEnd('\\')); }
            catch { return null; }
        }

        /// <summary>Files whose name is LIKE the pattern (% and _), under a folder.</summary>
        public static IList<PhVaultItem> Search(IEdmVault5 v, int folderId, string like, bool recursive)
        {
            var list = new List<PhVaultItem>();
            // Needs IEdmVault7; FileName takes a pattern with % and _ wildcards.
            var search = (IEdmSearch5)((IEdmVault7)v).CreateUtility(EdmUtility.EdmUtil_Search);
            search.FileName = like;
            search.StartFolderID = folderId;
            search.Recursive = recursive;
            search.FindFiles = true;
            search.FindFolders = false;
            // Reads results until GetNextResult returns null; unlike Describe, LocalVersion and
            // Revision are not filled here.
            for (var r = search.GetFirstResult(); r != null; r = search.GetNextResult())
                list.Add(new PhVaultItem { Id = r.ID, FolderId = r.ParentFolderID, Path = r.Path, Version = r.Version, State = r.StateName, CheckedOutBy = r.LockedByUserName });
            return list;
        }

        public static string StateName(IEdmFile5 f)
        {
            try { return f.CurrentState?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>User who has the file checked out, or null.</summary>
        public static string LockedBy(IEdmFile5 f)
        {
            // A locked file whose user cannot be named shows "?"; an unlocked file gives null.
            try { return f.IsLocked ? f.LockedByUser?.Name ?? "?" : null; }
            catch { return null; }
        }

        public static DateTime? VersionDate(IEdmFile5 f, int version)
        {
            // A version number of 0 or less gives null without asking the client.
            if (version <= 0) return null;
            // The date comes back as an object; any value that is not a DateTime gives null
            // through the as cast.
            try { return ((IEdmEnumeratorVersion5)f).GetVersion(version)?.VersionDate as DateTime?; }
            catch { return null; }
        }

        /// <summary>A path relative to the vault root made full; full paths stay as they are.</summary>
        public static string ToFull(IEdmVault5 v, string relativeOrFull)
        {
            if (string.IsNullOrWhiteSpace(relativeOrFull)) return relativeOrFull;
            var p = relativeOrFull.Trim();
            // Rooted, UNC and drive-letter paths come back trimmed but otherwise untouched; e.g.
            // "Projects\P1" under root "C:\Vault\" becomes "C:\Vault\Projects\P1".
            if (Path.IsPathRooted(p) || p.StartsWith("\\\\") || (p.Length > 1 && p[1] == ':')) return p;
            return Path.Combine(v.RootFolderPath.TrimEnd('\\'), p.TrimStart('\\', '/'));
        }

        /// <summary>A full path under the vault root made relative to it (without a leading separator).</summary>
        public static string ToRelative(IEdmVault5 v, string full)
        {
            if (string.IsNullOrEmpty(full)) return "";
            var root = v.RootFolderPath.TrimEnd('\\', '/');
            // e.g. "C:\Vault\A\b.sldprt" under root "C:\Vault" gives "A\b.sldprt"; a path that
            // does not start with the root is returned as given.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length).TrimStart('\\', '/') : full;
        }

        public static string UserName(IEdmVault5 v)
        {
            // Falls back to the Windows user name when the vault user cannot be read.
            try { return PdmVault.CurrentUser(v).Name; }
            catch { return Environment.UserName; }
        }

        /// <summary>Role of the logged-in user: vault admin, then the user's own entry, then a group's, then the default.</summary>
        public static PhAccess ResolveAccess(IEdmVault5 v, PhSettings s)
        {
            // Vault admins are ProjectHub admins whatever the settings say.
            if (PdmVault.IsAdmin(v)) return new PhAccess { Role = PhRole.Admin, Source = PhRoleSource.VaultAdmin };
            string name = UserName(v);
            var own = s.UserRoles.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a dictionary gives a pair with a null Key when nothing matches. A
            // matching user entry wins even if its role text does not parse, which yields None.
            if (own.Key != null) return new PhAccess { Role = Role(own.Value), Source = PhRoleSource.User };
            var groups = PdmVault.CurrentUserGroups(v);
            // Among the user's groups, the highest PhRole by enum order wins; no match gives None
            // and falls through to the default role.
            var byGroup = s.GroupRoles.Where(kv => groups.Contains(kv.Key)).Select(kv => Role(kv.Value)).DefaultIfEmpty(PhRole.None).Max();
            if (byGroup != PhRole.None) return new PhAccess { Role = byGroup, Source = PhRoleSource.Group };
            return new PhAccess { Role = Role(s.DefaultRole), Source = PhRoleSource.Default };
        }

        private static PhRole Role(string name)
        {
            // Ignores case and surrounding spaces; empty or unknown names give None.
            return Enum.TryParse((name ?? "").Trim(), true, out PhRole r) ? r : PhRole.None;
        }
    }
}
