/*
 * Finds the PDM vault that owns a local path, logs in once per vault name and caches that session.
 * It then drives check-out, check-in and undo on the file at that path. Every file operation
 * starts from GetFile, which goes through VaultFor, so a missing client or a path outside any
 * vault becomes a null file and a false or "NotInVault" result. COM failures come back as short
 * text codes built by Describe. Setting Factory changes how vault objects are made and resets both
 * the cache and the unavailable flag.
 */
using System;
using System.Collections.Generic;

namespace Sofa.Pdm
{
    internal static class PdmFiles
    {
        /// <summary>
        /// Logged-in vault objects keyed by vault name, ignoring case; static, so shared by every
        /// caller in the process.
        /// </summary>
        private static readonly Dictionary<string, EPDM.Interop.epdm.IEdmVault5> Vaults
            = new Dictionary<string, EPDM.Interop.epdm.IEdmVault5>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set after a non-COM failure; from then on VaultFor returns null at once until Factory is
        /// assigned.
        /// </summary>
        private static bool _unavailable;

        /// <summary>Parent window handle for PDM dialogs.</summary>
        public static int ParentWindow { get; set; }

        /// <summary>Creates the vault objects in place of the PDM client when set (a stand-in vault).</summary>
        public static Func<EPDM.Interop.epdm.IEdmVault5> Factory
        {
            get { return _factory; }
            set { _factory = value; _unavailable = false; Vaults.Clear(); }
        }
        private static Func<EPDM.Interop.epdm.IEdmVault5> _factory;

        /// <summary>The logged-in vault that owns a path, or null when it isn't in a PDM vault / no client.</summary>
        public static EPDM.Interop.epdm.IEdmVault5 VaultFor(string path)
        {
            if (_unavailable || string.IsNullOrEmpty(path)) return null;
            try
            {
                // A separate vault object that is not logged in is used only to map the path to a
                // vault name.
                string name = ((EPDM.Interop.epdm.IEdmVault7)CreateVault()).GetVaultNameFromPath(path);
                if (string.IsNullOrEmpty(name)) return null;   // not in a vault
                EPDM.Interop.epdm.IEdmVault5 v;
                // A cached vault is reused only while it still reports being logged in; otherwise
                // a fresh one logs in and replaces the cache entry.
                if (Vaults.TryGetValue(name, out v) && v.IsLoggedIn) return v;
                v = CreateVault();
                v.LoginAuto(name, ParentWindow);
                Vaults[name] = v;
                return v;
            }
            catch (System.Runtime.InteropServices.COMException) { return null; }
            catch (Exception) { _unavailable = true; return null; }   // PDM client not installed
        }

        public static EPDM.Interop.epdm.IEdmVault5 CreateVault()
        {
            if (_factory != null) return _factory();
            // With no factory, the client is located by ProgID. When it is missing, the exception
            // reaches VaultFor's general catch and marks PDM unavailable.
            var t = Type.GetTypeFromProgID("ConisioLib.EdmVault")
                    ?? throw new InvalidOperationException("SOLIDWORKS PDM client not installed");
            return (EPDM.Interop.epdm.IEdmVault5)Activator.CreateInstance(t);
        }

        public static bool IsInVault(string path)
        {
            EPDM.Interop.epdm.IEdmFolder5 folder; EPDM.Interop.epdm.IEdmVault5 vault;
            return GetFile(path, out folder, out vault) != null;
        }

        public static EPDM.Interop.epdm.IEdmFile5 GetFile(string path, out EPDM.Interop.epdm.IEdmFolder5 folder,
            out EPDM.Interop.epdm.IEdmVault5 vault)
        {
            folder = null;
            vault = VaultFor(path);
            if (vault == null) return null;
            try
            {
                return vault.GetFileFromPath(path, out folder);
            }
            catch { return null; }   // not in the vault
        }

        public static bool IsCheckedOutByMe(string path)
        {
            EPDM.Interop.epdm.IEdmFolder5 folder; EPDM.Interop.epdm.IEdmVault5 vault;
            var file = GetFile(path, out folder, out vault);
            if (file == null || !file.IsLocked) return false;
            try
            {
                var me = ((EPDM.Interop.epdm.IEdmUserMgr5)vault).GetLoggedInUser();
                // "Checked out by me" means locked by the logged-in user's ID on this machine's
                // name; the same user on another computer does not count.
                return file.LockedByUserID == me.ID
                    && string.Equals(file.LockedOnComputer, Environment.MachineName,
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static bool CheckOut(string path, out string error)
        {
            error = null;
            EPDM.Interop.epdm.IEdmFolder5 folder; EPDM.Interop.epdm.IEdmVault5 vault;
            var file = GetFile(path, out folder, out vault);
            if (file == null) { error = "NotInVault"; return false; }
            try
            {
                // A file already checked out here counts as success, so repeated calls are
                // harmless. A lock held elsewhere reports "LockedBy:user@computer", with "?" for
                // an unknown user name.
                if (file.IsLocked)
                {
                    if (IsCheckedOutByMe(path)) return true;
                    error = "LockedBy:" + (file.LockedByUser?.Name ?? "?") + "@" + file.LockedOnComputer;
                    return false;
                }
                file.LockFile(folder.ID, ParentWindow, 0);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            { error = Describe(ex); return false; }
        }

        public static bool CheckIn(string path, string comment, out string error)
        {
            error = null;
            EPDM.Interop.epdm.IEdmFolder5 folder; EPDM.Interop.epdm.IEdmVault5 vault;
            var file = GetFile(path, out folder, out vault);
            if (file == null) { error = "NotInVault"; return false; }
            try
            {
                // A file that isn't locked is reported as checked in, with nothing done.
                if (!file.IsLocked) return true;
                file.UnlockFile(ParentWindow, comment ?? "", 0, null);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            { error = Describe(ex); return false; }
        }

        public static bool UndoCheckOut(string path)
        {
            EPDM.Interop.epdm.IEdmFolder5 folder; EPDM.Interop.epdm.IEdmVault5 vault;
            var file = GetFile(path, out folder, out vault);
            // Returns false, not an error, when the file is outside a vault or isn't locked.
            if (file == null || !file.IsLocked) return false;
            try { file.UndoLockFile(ParentWindow, true); return true; }
            catch { return false; }
        }

        public static string Describe(System.Runtime.InteropServices.COMException ex)
        {
            // Listed PDM result codes map to their names. Any other code becomes eight hex digits
            // plus the exception message, so error code -1 gives "0xFFFFFFFF " followed by the
            // message.
            switch ((uint)ex.ErrorCode)
            {
                case 0x80040207u: return "E_EDM_DATABASE_ACCESS";
                case 0x8004020Bu: return "E_EDM_FILE_SHARE_ERROR";
                case 0x8004020Eu: return "E_EDM_MAPPING_FOUND";
                case 0x8004020Fu: return "E_EDM_NAME_ALREADY_EXISTS";
                case 0x80040210u: return "E_EDM_FILE_NOT_LOCKED_BY_YOU";
                case 0x80040211u: return "E_EDM_FILE_IS_LOCKED";
                case 0x80040212u: return "E_EDM_LOCKED_BY_ANOTHER_USER";
                case 0x80040213u: return "E_EDM_FILE_NOT_FOUND";
                case 0x80040270u: return "E_EDM_PROGRAM_VERSION_MISMATCH";
                case 0x80040286u: return "E_EDM_FILE_NAME_NOT_GLOBALLY_UNIQUE";
                default: return "0x" + ((uint)ex.ErrorCode).ToString("X8") + " " + ex.Message;
            }
        }
    }
}
