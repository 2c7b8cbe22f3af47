/*
 * Small helpers over PDM folders. They look up or create child folders, build a nested path one
 * segment at a time, and enumerate subfolders and files. They also express a folder relative to
 * the vault root and walk up the parent chain.
 */
using System;
using System.Collections.Generic;

namespace Sofa.Pdm
{
    internal static class PdmFolders
    {
        public static EPDM.Interop.epdm.IEdmFolder5 SubFolder(EPDM.Interop.epdm.IEdmFolder5 parent, string name)
        {
            // Any lookup failure is treated as "no such folder".
            try { return parent.GetSubFolder(name); }
            catch { return null; }
        }

        /// <summary>Find-or-create a child folder.</summary>
        public static EPDM.Interop.epdm.IEdmFolder5 Ensure(EPDM.Interop.epdm.IEdmFolder5 parent, string name,
            int parentWnd = 0)
        {
            var existing = SubFolder(parent, name);
            if (existing != null) return existing;
            // If adding fails with either of the two listed COM codes, the folder is looked up
            // again and returned if it now exists; otherwise the original exception is rethrown.
            try { return parent.AddFolder(parentWnd, name, null); }
            catch (System.Runtime.InteropServices.COMException ex)
                when (ex.ErrorCode == -2147221497
                      || ex.ErrorCode == -2147220978)
            { return SubFolder(parent, name) ?? throw ex; }
        }

        public static EPDM.Interop.epdm.IEdmFolder5 EnsurePath(EPDM.Interop.epdm.IEdmFolder5 root, string relative,
            int parentWnd = 0)
        {
            var f = root;
            // Both slash kinds separate segments, empty ones are dropped and each is trimmed, so
            // "A\ B//C" ensures A, then B, then C. A null or empty path returns root itself.
            foreach (var part in (relative ?? "").Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries))
                f = Ensure(f, part.Trim(), parentWnd);
            return f;
        }

        public static IEnumerable<EPDM.Interop.epdm.IEdmFolder5> SubFolders(EPDM.Interop.epdm.IEdmFolder5 folder)
        {
            var pos = folder.GetFirstSubFolderPosition();
            while (!pos.IsNull) yield return folder.GetNextSubFolder(pos);
        }

        public static IEnumerable<EPDM.Interop.epdm.IEdmFile5> Files(EPDM.Interop.epdm.IEdmFolder5 folder,
            bool recursive = false)
        {
            // Files of this folder come first, then each subfolder's files, depth-first.
            var pos = folder.GetFirstFilePosition();
            while (!pos.IsNull) yield return folder.GetNextFile(pos);
            if (recursive)
                foreach (var sub in SubFolders(folder))
                    foreach (var f in Files(sub, true)) yield return f;
        }

        public static string Relative(EPDM.Interop.epdm.IEdmVault5 vault, EPDM.Interop.epdm.IEdmFolder5 folder)
        {
            var root = vault.RootFolderPath.TrimEnd('\\');
            var path = folder.LocalPath ?? "";
            // With root "C:\Vault\" trimmed to "C:\Vault", a folder at "C:\Vault\Proj\X" yields
            // "Proj\X"; a path that doesn't start with the root is returned unchanged.
            return path.StartsWith(root, System.StringComparison.OrdinalIgnoreCase)
                ? path.Substring(root.Length).TrimStart('\\')
                : path;
        }

        public static EPDM.Interop.epdm.IEdmFolder5 FindAncestor(EPDM.Interop.epdm.IEdmFolder5 start,
            Func<EPDM.Interop.epdm.IEdmFolder5, bool> predicate)
        {
            var f = start;
            while (f != null)
            {
                if (predicate(f)) return f;
                // A folder that can't be cast, or whose parent can't be read, ends the walk,
                // giving null.
                try { f = ((EPDM.Interop.epdm.IEdmFolder6)f).ParentFolder; } catch { f = null; }
            }
            return null;
        }
    }
}
