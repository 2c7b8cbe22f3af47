/*
 * Turns a permission preset into folder permissions for a project. All groups and users are read
 * from the user manager into name lookups, and each rule's owner, level and subfolder are
 * resolved. Rights for the same owner and folder are combined into one mask, and everything is
 * sent in one SetFolderPermissions call. Problems become warnings instead of exceptions, except
 * errors other than COM errors from the final call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Localization;
using EPDM.Interop.epdm;
using EdmUserMgr = EPDM.Interop.epdm.IEdmUserMgr10;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Preset satırlarını UserMgr.SetFolderPermissions ile uygular.
    /// </summary>
    internal static class PhPermissions
    {
        private const int ReadNamedBom               = 32768;
        private const int AssignGroupMembership      = 4096;    // 0x00001000
        private const int AssignFilePermissions      = 8192;    // 0x00002000
        private const int PermitGroupAccess          = 16384;   // 0x00004000

        public const int ViewRights = 165889;
        public const int WorkRights = 27496191;
        public const int AdminRights = 62390271;

        /// <summary>
        /// An unrecognized level gives a mask of 0.
        /// </summary>
        public static int Rights(PhPermissionLevel level)
        {
            switch (level)
            {
                case PhPermissionLevel.View: return ViewRights;
                case PhPermissionLevel.Work: return WorkRights;
                case PhPermissionLevel.Admin: return AdminRights;
                default: return 0;
            }
        }

        public static string LevelLabel(PhPermissionLevel l) => L.T("PH.Perm.Level." + l.ToString());

        /// <summary>
        /// Preset kurallarını sahip ve klasör başına birleştirip tek seferde yazar.
        /// Oturumdaki kullanıcı ve Admin kurallarla kısıtlanmaz.
        /// </summary>
        public static List<string> Apply(EPDM.Interop.epdm.IEdmVault5 vault, PhProject project, PhPermissionPreset preset)
        {
            var w = new List<string>();
            if (preset == null || preset.Rules.Count == 0) return w;
            EdmUserMgr mgr;
            // A vault object that does not implement the user manager interface produces a warning
            // and no changes.
            try { mgr = (EdmUserMgr)vault; }
            catch (InvalidCastException) { w.Add(L.T("PH.Warn.PermUnsupported")); return w; }

            var owners = new Dictionary<string, KeyValuePair<int, EdmObjectType>>(StringComparer.OrdinalIgnoreCase);
            // Groups are entered first, so a user with the same name as a group replaces the group
            // entry in owners.
            for (IEdmPos5 gp = mgr.GetFirstUserGroupPosition(); !gp.IsNull;)
            {
                IEdmUserGroup5 g = mgr.GetNextUserGroup(gp);
                owners[g.Name] = new KeyValuePair<int, EdmObjectType>(g.ID, EdmObjectType.EdmObject_UserGroup);
            }
            // Sahip adı kullanıcı adı ya da tam ad olabilir.
            var usersByFullName = new Dictionary<string, KeyValuePair<int, EdmObjectType>>(StringComparer.OrdinalIgnoreCase);
            for (IEdmPos5 up = mgr.GetFirstUserPosition(); !up.IsNull;)
            {
                IEdmUser5 u = mgr.GetNextUser(up);
                var owner = new KeyValuePair<int, EdmObjectType>(u.ID, EdmObjectType.EdmObject_User);
                owners[u.Name] = owner;
                // Full names form a second lookup, used only when a rule's name matches no user or
                // group name.
                if (u is IEdmUser8 u8 && !string.IsNullOrWhiteSpace(u8.FullName))
                    usersByFullName[u8.FullName.Trim()] = owner;
            }
            // Oturumdaki kullanıcı ve Admin kurallarla kısıtlanmaz.
            var protectedOwners = new HashSet<int> { mgr.GetLoggedInUser().ID };
            KeyValuePair<int, EdmObjectType> admin;
            // The Admin account is protected only when the name "Admin" resolves to a user, not to
            // a group.
            if (owners.TryGetValue("Admin", out admin) && admin.Value == EdmObjectType.EdmObject_User)
                protectedOwners.Add(admin.Key);

            var merged = new Dictionary<Tuple<int, EdmObjectType, int>, int>();
            foreach (PhPermissionRule rule in preset.Rules)
            {
                string ownerName = ResolveOwner(rule.Owner, project);
                if (ownerName.Length == 0) continue;
                KeyValuePair<int, EdmObjectType> owner;
                if (!owners.TryGetValue(ownerName, out owner) && !usersByFullName.TryGetValue(ownerName, out owner))
                { w.Add(L.F("PH.Warn.OwnerMissing", ownerName)); continue; }
                PhPermissionLevel? lvl = rule.LevelEnum;
                if (lvl == null) { w.Add(L.F("PH.Warn.LevelUnknown", rule.Level)); continue; }
                // Protected users are skipped without a warning; groups are never skipped.
                if (owner.Value == EdmObjectType.EdmObject_User && protectedOwners.Contains(owner.Key)) continue;
                string rel = PhNaming.RelativePath(rule.Subfolder, project, null);
                // An empty relative path targets the project folder itself.
                string full = rel.Length == 0 ? project.FolderPath : System.IO.Path.Combine(project.FolderPath, rel);
                IEdmFolder5 folder = PhVault.FolderFromPath(vault, full);
                if (folder == null) { w.Add(L.F("PH.Warn.FolderMissing", full)); continue; }
                var key = Tuple.Create(owner.Key, owner.Value, folder.ID);
                int cur;
                // Repeated rules are combined with OR: View and Work for the same owner and folder
                // give ViewRights | WorkRights, and the same level twice gives the same mask.
                merged[key] = merged.TryGetValue(key, out cur) ? cur | Rights(lvl.Value) : Rights(lvl.Value);
            }
            // When every rule was skipped, SetFolderPermissions is not called.
            if (merged.Count == 0) return w;

            var perms = merged.Select(kv => new EdmFolderPermission
            {
                mlOwnerID = kv.Key.Item1, meOwnerType = kv.Key.Item2, mlFolderID = kv.Key.Item3,
                mlEdmRightFlag = kv.Value,
            }).ToArray();
            try
            {
                mgr.SetFolderPermissions(perms);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only COM errors become a warning; any other exception from the call propagates.
                w.Add(L.F("PH.Warn.PermFailed", PhText.Error(ex)));
            }
            return w;
        }

        /// <summary>
        /// {Manager} ve {Creator} yer tutucularını projedeki adla değiştirir.
        /// </summary>
        public static string ResolveOwner(string owner, PhProject p)
        {
            string o = (owner ?? "").Trim();
            // Placeholders match without regard to case. A null project or an empty manager or
            // creator gives an empty name, which Apply skips without a warning.
            if (string.Equals(o, "{Manager}", StringComparison.OrdinalIgnoreCase)) return (p?.Manager ?? "").Trim();
            if (string.Equals(o, "{Creator}", StringComparison.OrdinalIgnoreCase)) return (p?.CreatedBy ?? "").Trim();
            return o;
        }
    }
}
