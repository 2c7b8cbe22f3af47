/*
 * Wraps common PDM vault queries. These cover fetching folders and files by ID, the logged-in user
 * with their rights and groups, and sorted user, group and workflow-state names. They also cover
 * string dictionaries stored in the vault. Permission checks combine the user name with group
 * membership found by scanning every group's members. Describe turns any exception into text,
 * passing COM errors to PdmFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sofa.Pdm
{
    internal static class PdmVault
    {
        public static EPDM.Interop.epdm.IEdmFolder5 Folder(EPDM.Interop.epdm.IEdmVault5 v, int id)
        {
            // Non-positive IDs return null without asking the vault; an object of another type
            // also yields null through the as cast.
            if (id <= 0) return null;
            return v.GetObject(EPDM.Interop.epdm.EdmObjectType.EdmObject_Folder, id)
                    as EPDM.Interop.epdm.IEdmFolder5;
        }

        public static EPDM.Interop.epdm.IEdmFile5 File(EPDM.Interop.epdm.IEdmVault5 v, int id)
        {
            if (id <= 0) return null;
            return v.GetObject(EPDM.Interop.epdm.EdmObjectType.EdmObject_File, id)
                    as EPDM.Interop.epdm.IEdmFile5;
        }

        public static EPDM.Interop.epdm.IEdmUser5 CurrentUser(EPDM.Interop.epdm.IEdmVault5 v)
            => ((EPDM.Interop.epdm.IEdmUserMgr5)v).GetLoggedInUser();

        public static bool IsAdmin(EPDM.Interop.epdm.IEdmVault5 v)
        {
            try
            {
                var u = CurrentUser(v);
                // Either of the two system rights is enough; any failure reading the user or
                // rights means not admin.
                return u.HasSysRight(EPDM.Interop.epdm.EdmSysRightFlags.EdmSysRight_EditAddins)
                    || u.HasSysRight(EPDM.Interop.epdm.EdmSysRightFlags.EdmSysRight_EditUserMgr);
            }
            catch { return false; }
        }

        /// <summary>All usernames.</summary>
        public static List<string> UserNames(EPDM.Interop.epdm.IEdmVault5 v)
        {
            var list = new List<string>();
            var mgr = (EPDM.Interop.epdm.IEdmUserMgr5)v;
            var pos = mgr.GetFirstUserPosition();
            while (!pos.IsNull) list.Add(mgr.GetNextUser(pos).Name);
            return list.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static List<string> GroupNames(EPDM.Interop.epdm.IEdmVault5 v)
        {
            var list = new List<string>();
            var mgr = (EPDM.Interop.epdm.IEdmUserMgr5)v;
            var pos = mgr.GetFirstUserGroupPosition();
            while (!pos.IsNull) list.Add(mgr.GetNextUserGroup(pos).Name);
            return list.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Names of the groups the logged-in user belongs to.</summary>
        public static HashSet<string> CurrentUserGroups(EPDM.Interop.epdm.IEdmVault5 v)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var me = CurrentUser(v);
                var mgr = (EPDM.Interop.epdm.IEdmUserMgr5)v;
                var pos = mgr.GetFirstUserGroupPosition();
                while (!pos.IsNull)
                {
                    var g = mgr.GetNextUserGroup(pos);
                    var up = g.GetFirstUserPosition();
                    while (!up.IsNull)
                    {
                        // Membership is found by comparing user IDs, stopping at the first match
                        // so each group is added at most once.
                        if (g.GetNextUser(up).ID == me.ID) { result.Add(g.Name); break; }
                    }
                }
            }
            catch { }
            // A failure part-way leaves the groups found so far in the result.
            return result;
        }

        public static bool IsAllowed(EPDM.Interop.epdm.IEdmVault5 v, ICollection<string> users,
            ICollection<string> groups)
        {
            // With no users and no groups listed, everyone is allowed.
            if ((users == null || users.Count == 0) && (groups == null || groups.Count == 0)) return true;
            try
            {
                var me = CurrentUser(v).Name;
                // Usernames match ignoring case. Groups are checked only when no name matched, and
                // any failure denies access.
                if (users != null && users.Any(u => string.Equals(u, me, StringComparison.OrdinalIgnoreCase)))
                    return true;
                if (groups != null && groups.Count > 0)
                {
                    var mine = CurrentUserGroups(v);
                    if (groups.Any(mine.Contains)) return true;
                }
            }
            catch { }
            return false;
        }

        public static EPDM.Interop.epdm.IEdmDictionary5 Dictionary(EPDM.Interop.epdm.IEdmVault5 v, string name)
        {
            var vault7 = (EPDM.Interop.epdm.IEdmVault7)v;
            // allowCreate is true, so reading a dictionary that doesn't exist creates it.
            return vault7.GetDictionary(name, /*allowCreate*/ true);
        }

        public static string DictGet(EPDM.Interop.epdm.IEdmVault5 v, string dict, string key)
        {
            EPDM.Interop.epdm.IEdmDictionary5 d = Dictionary(v, dict);
            string value;
            // Null means the key isn't present.
            return d.StringGetAt(key, out value) ? value : null;
        }

        public static void DictSet(EPDM.Interop.epdm.IEdmVault5 v, string dict, string key, string value)
        {
            EPDM.Interop.epdm.IEdmDictionary5 d = Dictionary(v, dict);
            // A null value deletes the key instead of storing an empty string.
            if (value == null) d.StringRemoveAt(key);
            else d.StringSetAt(key, value);
        }

        public static List<string> StateNames(EPDM.Interop.epdm.IEdmVault5 v)
        {
            // Names from all workflows are merged into one set, so a state name shared by two
            // workflows appears once, sorted ignoring case. A failure keeps the names read so far.
            var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                var mgr = (EPDM.Interop.epdm.IEdmWorkflowMgr6)((EPDM.Interop.epdm.IEdmVault7)v)
                    .CreateUtility(EPDM.Interop.epdm.EdmUtility.EdmUtil_WorkflowMgr);
                var wf = mgr.GetFirstWorkflowPosition();
                while (!wf.IsNull)
                {
                    var flow = mgr.GetNextWorkflow(wf);
                    var sp = flow.GetFirstStatePosition();
                    while (!sp.IsNull) names.Add(flow.GetNextState(sp).Name);
                }
            }
            catch { }
            return names.ToList();
        }

        public static string Describe(Exception ex)
        {
            var com = ex as System.Runtime.InteropServices.COMException;
            // Non-COM exceptions report their innermost exception's message.
            return com != null ? PdmFiles.Describe(com) : ex.GetBaseException().Message;
        }
    }
}
