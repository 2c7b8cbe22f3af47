/*
 * Maps a project folder's data card to a PhProject and writes it back. Read takes each configured
 * card field from the folder's variables, turns it into text, stores it under the field key, and
 * then resolves the main assembly to a vault file. Write queues every configured field in one
 * batch update, commits it, turns per-variable errors into warnings, and then re-reads the written
 * variables to report any value that did not reach the card. MissingVariables and LogWarnings
 * support these two by checking configuration against the vault and logging the returned warning
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Pdm;
using EdmBatchUpdate = EPDM.Interop.epdm.IEdmBatchUpdate2;
using EdmVars = EPDM.Interop.epdm.IEdmEnumeratorVariable5;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Kart ↔ proje. Değerleri EdmBatchUpdate ile yazar.
    /// </summary>
    internal static class PhCard
    {
        public static PhProject Read(EPDM.Interop.epdm.IEdmVault5 v, PhSettings s, EPDM.Interop.epdm.IEdmFolder5 folder)
        {
            // A null LocalPath becomes an empty path, and trailing backslashes are removed so
            // later Path.Combine calls get a clean base.
            var p = new PhProject { VaultName = v.Name, FolderId = folder.ID, FolderPath = (folder.LocalPath ?? "").TrimEnd('\\') };
            // If the folder does not expose the variable enumerator, vars is null and every field
            // is skipped, so the project holds only vault and folder identity.
            var vars = folder as EdmVars;
            foreach (var f in s.CardFields)
            {
                if (string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Variable) || vars == null) continue;
                object raw = null;
                // A false return and any exception both leave raw null, which ToText turns into an
                // empty string, so an unreadable variable looks the same as an empty one.
                try { if (!vars.GetVar(f.Variable.Trim(), "", out raw)) raw = null; } catch { raw = null; }
                p.Set(f.Key, ToText(raw, f.KindEnum));
            }
            // The card's MainAssembly value is tried first; the stored vault data is consulted
            // only when the card value was blank or did not resolve to an existing file.
            ResolveMainAssembly(v, p, p.Get("MainAssembly"));
            if (p.MainAssemblyFileId <= 0)
            {
                string raw = PhVaultData.GetMainAssembly(v, folder.ID);
                if (!string.IsNullOrEmpty(raw)) ResolveMainAssembly(v, p, raw);
            }
            return p;
        }

        public static void ResolveMainAssembly(EPDM.Interop.epdm.IEdmVault5 v, PhProject p, string relativeOrFull)
        {
            // Leaves the project unchanged on blank input or when no vault file matches, so a
            // failed attempt never clears an earlier resolution.
            if (string.IsNullOrWhiteSpace(relativeOrFull)) return;
            string full = PhVault.ToFull(v, relativeOrFull);
            var f = PhVault.FileFromPath(v, full, out _);
            if (f == null) return;
            p.MainAssemblyFileId = f.ID;
            p.MainAssemblyPath = full;
        }

        public static List<string> Write(EPDM.Interop.epdm.IEdmVault5 v, PhSettings s, PhProject p)
        {
            var warnings = new List<string>();
            EdmBatchUpdate batch = (EdmBatchUpdate)((EPDM.Interop.epdm.IEdmVault7)v).CreateUtility(EPDM.Interop.epdm.EdmUtility.EdmUtil_BatchUpdate);

            // ids maps variable id to name for warnings and for the read-back check; a variable
            // configured twice is queued twice but listed once.
            var ids = new Dictionary<int, string>();
            var nonEmpty = new HashSet<int>();
            int queued = 0;
            foreach (var f in s.CardFields)
            {
                if (string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Variable)) continue;
                string name = f.Variable.Trim();
                int vid = PdmVars.VariableId(v, name);
                // An id of 0 means the vault has no such variable; the field is reported and left
                // out of the batch.
                if (vid == 0) { warnings.Add(L.F("PH.Warn.VarMissing", name)); continue; }

                object value;
                // MainAssembly is written from the resolved MainAssemblyPath, made relative to the
                // vault, and not from the text stored under its key.
                if (string.Equals(f.Key, "MainAssembly", StringComparison.OrdinalIgnoreCase))
                    value = PhVault.ToRelative(v, p.MainAssemblyPath);
                else if (f.KindEnum == PhFieldKind.Date)
                    value = PhDates.Parse(p.Get(f.Key)) ?? (object)"";
                else
                    value = p.Get(f.Key);

                batch.SetFolderVar(p.FolderId, vid, ref value, 0);
                ids[vid] = name;
                // Empty strings are not re-read later, since reading them back could not show
                // whether the write worked; a DateTime or non-empty text is re-read.
                if (!(value is string s0) || s0.Length > 0) nonEmpty.Add(vid);
                queued++;
            }
            // With nothing queued, no commit happens and only the missing-variable warnings come
            // back.
            if (queued == 0) return warnings;

            // Each reported error marks its variable as failed and adds a warning with the
            // variable name, or the id when unknown, and the code as eight hex digits, for example
            // -1 becomes 0xFFFFFFFF.
            int rc = batch.CommitUpdate(out var errors, null);
            var failedIds = new HashSet<int>();
            if (rc > 0 && errors != null)
                foreach (var e in errors)
                {
                    failedIds.Add(e.mlVariableID);
                    warnings.Add(L.F("PH.Warn.VarWrite",
                        ids.TryGetValue(e.mlVariableID, out var nm) ? nm : e.mlVariableID.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "0x" + ((uint)e.mlErrorCode).ToString("X8")));
                }

            // Dönüş değerine güvenmiyoruz; yazılan alanı geri okuyup
            // eksikse kullanıcıya bildir.
            var verify = PdmVault.Folder(v, p.FolderId) as EdmVars;
            if (verify != null)
                foreach (var kv in ids.Where(kv => nonEmpty.Contains(kv.Key) && !failedIds.Contains(kv.Key)))
                {
                    bool present;
                    // A read that throws counts as present, so a read failure does not produce a
                    // false "not on card" warning.
                    try { present = verify.GetVar(kv.Value, "", out _); }
                    catch { present = true; }
                    if (!present) warnings.Add(L.F("PH.Warn.VarNotOnCard", kv.Value));
                }
            return warnings;
        }

        public static List<string> MissingVariables(EPDM.Interop.epdm.IEdmVault5 v, PhSettings s)
        {
            // Names are trimmed and de-duplicated without regard to case, so "Code" and " code "
            // are checked once; unlike Read and Write, fields with a blank key are still included.
            return s.CardFields.Where(f => !string.IsNullOrWhiteSpace(f.Variable))
                .Select(f => f.Variable.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => PdmVars.VariableId(v, n) == 0).ToList();
        }

        private static string ToText(object value, PhFieldKind kind)
        {
            if (value == null) return "";
            // A DateTime is formatted directly. Other values use the current culture, and Date
            // fields are parsed and re-formatted; text that does not parse is returned unchanged.
            if (value is DateTime dt) return PhDates.Format(dt);
            string s = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
            if (kind == PhFieldKind.Date) { var d = PhDates.Parse(s); return d == null ? s : PhDates.Format(d); }
            return s;
        }

        internal static void LogWarnings(string context, IEnumerable<string> warnings)
        {
            // Each warning becomes its own log entry, prefixed with the caller's context.
            foreach (string w in warnings) Log.Warn("ProjectHub " + context + ": " + w);
        }
    }
}
