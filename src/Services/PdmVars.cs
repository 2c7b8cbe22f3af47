/*
 * Reads and writes PDM data-card variables on files and folders. A file read tries the requested
 * configuration, or "@" and then the blank name, and otherwise scans every configuration. Folder
 * writes go through one batch update committed at the end. File writes set values through the
 * file's variable enumerator between a lock and an unlock. Errors are gathered as text lists
 * instead of being thrown.
 */
using System.Collections.Generic;
using System.Linq;

namespace Sofa.Pdm
{
    internal static class PdmVars
    {
        public static string ReadFile(EPDM.Interop.epdm.IEdmFile5 file, string variable,
            string config = null, string folderPath = null)
        {
            var mgr = file.GetEnumeratorVariable(folderPath ?? "");
            try
            {
                // Without a configuration, "@" is tried and then the empty name; a value that
                // converts to an empty string counts as missing.
                foreach (var c in config != null ? new[] { config } : new[] { "@", "" })
                {
                    object v;
                    if (mgr.GetVar(variable, c, out v) && v != null && System.Convert.ToString(v) != "")
                        return System.Convert.ToString(v);
                }
                // fall back to the first configuration that actually holds a value
                if (config == null && mgr is EPDM.Interop.epdm.IEdmEnumeratorVariable8)
                {
                    var configs = Configurations(file);
                    string found = null;
                    foreach (var cn in configs)
                    {
                        object v;
                        if (mgr.GetVar(variable, cn, out v) && v != null && System.Convert.ToString(v) != "")
                        {
                            var s = System.Convert.ToString(v);
                            if (found == null) found = s;
                            else if (found != s) return found;
                        }
                    }
                    return found;
                }
                return null;
            }
            finally
            {
                // The enumerator is closed without saving, and any failure there is ignored so it
                // can't replace the read's result.
                try { ((EPDM.Interop.epdm.IEdmEnumeratorVariable8)mgr).CloseFile(false); } catch { }
            }
        }

        public static string ReadFolder(EPDM.Interop.epdm.IEdmFolder5 folder, string variable)
        {
            try
            {
                var mgr = folder as EPDM.Interop.epdm.IEdmEnumeratorVariable5;
                if (mgr == null) return null;
                object v;
                // Null when the folder doesn't expose variables, GetVar reports no value, or any
                // call fails.
                return mgr.GetVar(variable, "", out v) ? System.Convert.ToString(v) : null;
            }
            catch { return null; }
        }

        public static List<string> Configurations(EPDM.Interop.epdm.IEdmFile5 file)
        {
            var list = new List<string>();
            try
            {
                object refName = "";
                // Any failure, or a null list, leaves the result empty.
                EPDM.Interop.epdm.IEdmStrLst5 strList = file.GetConfigurations(ref refName);
                EPDM.Interop.epdm.IEdmPos5 pos = strList?.GetHeadPosition();
                while (pos != null && !pos.IsNull) list.Add(strList.GetNext(pos));
            }
            catch { }
            return list;
        }

        public static int VariableId(EPDM.Interop.epdm.IEdmVault5 vault, string name)
        {
            try
            {
                object refName = name;
                var v = ((EPDM.Interop.epdm.IEdmVariableMgr5)vault).GetVariable(ref refName);
                // 0 stands for "not found" here, which is how WriteFolder detects unknown names.
                return v?.ID ?? 0;
            }
            catch { return 0; }
        }

        /// <summary>Writes variable values onto a folder. Returns error text.</summary>
        public static List<string> WriteFolder(EPDM.Interop.epdm.IEdmVault5 vault, int folderId,
            IDictionary<string, string> values)
        {
            var errors = new List<string>();
            var batch = (EPDM.Interop.epdm.IEdmBatchUpdate2)((EPDM.Interop.epdm.IEdmVault7)vault).CreateUtility(
                EPDM.Interop.epdm.EdmUtility.EdmUtil_BatchUpdate);
            foreach (var kv in values)
            {
                int varId = VariableId(vault, kv.Key);
                // Unknown variables are reported and skipped; the rest still go into the batch,
                // with null written as an empty string.
                if (varId == 0) { errors.Add("Variable not found: " + kv.Key); continue; }
                object value = kv.Value ?? "";
                batch.SetFolderVar(folderId, varId, ref value, 0);
            }
            Commit(batch, errors);
            return errors;
        }

        /// <summary>Writes values onto a file, optionally to every configuration.
        /// Locks and unlocks when the file isn't already locked.</summary>
        public static List<string> WriteFile(EPDM.Interop.epdm.IEdmVault5 vault, EPDM.Interop.epdm.IEdmFile5 file,
            int folderId, IDictionary<string, string> values, bool allConfigs, string comment,
            int parentWnd = 0, bool checkInAfter = true)
        {
            var errors = new List<string>();
            bool lockedHere = false;
            try
            {
                file.Refresh();
                // When the file isn't already locked, it is locked here and always unlocked
                // afterwards, overriding checkInAfter.
                if (!file.IsLocked)
                {
                    file.LockFile(folderId, parentWnd, 0);
                    lockedHere = true;
                    checkInAfter = true;
                }
                var mgr = file.GetEnumeratorVariable("");
                // Targets start with "@", followed by every other configuration; configurations
                // Default, @ and Alt give @, Default, Alt.
                var targets = allConfigs
                    ? Configurations(file).Where(c => c != "@").Prepend("@").ToList()
                    : new List<string> { "@" };
                foreach (var kv in values)
                    foreach (var cfg in targets)
                    {
                        object value = kv.Value ?? "";
                        // A failed value is recorded as key[config], and the loop goes on with the
                        // remaining pairs.
                        try { mgr.SetVar(kv.Key, cfg, ref value, false); }
                        catch (System.Exception ex) { errors.Add(kv.Key + "[" + cfg + "]: " + PdmVault.Describe(ex)); }
                    }
                ((EPDM.Interop.epdm.IEdmEnumeratorVariable8)mgr).CloseFile(true);
                // The enumerator was closed with saving just before this, so the values are
                // written before the file is unlocked.
                if (checkInAfter)
                {
                    file.UnlockFile(parentWnd, comment ?? "", 0, null);
                    lockedHere = false;
                }
            }
            catch (System.Exception ex)
            {
                errors.Add(PdmVault.Describe(ex));
                // Only a lock taken by this call is undone on failure; a lock the file already had
                // is left in place.
                if (lockedHere) { try { file.UndoLockFile(parentWnd, false); } catch { } }
            }
            return errors;
        }

        private static void Commit(EPDM.Interop.epdm.IEdmBatchUpdate2 batch, List<string> errors)
        {
            EPDM.Interop.epdm.EdmBatchError2[] errs = null;
            int n = batch.CommitUpdate(out errs, null);
            // Each batch error becomes its hex code plus the file, folder and variable IDs it
            // concerns.
            if (n > 0 && errs != null)
                errors.AddRange(errs.Select(e => "0x" + ((uint)e.mlErrorCode).ToString("X8")
                    + " (file " + e.mlFileID + ", folder " + e.mlFolderID + ", var " + e.mlVariableID + ")"));
        }
    }
}
