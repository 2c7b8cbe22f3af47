using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SwConst = SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.BomCraft
{
    // The BomCraft entry points. Each one opens its own window or runs its
    // own job; none of them needs another BomCraft window to be open.
    internal static class BcCommands
    {
        // The active assembly, or null with a message. "No document" and "not an
        // assembly" need different actions and say so.
        public static IModelDoc2 ActiveAssembly(ISldWorks app)
        {
            if (!(app?.ActiveDoc is IModelDoc2 doc)) { Msg.Warn(L.T("Sw.NoActiveDoc")); return null; }
            // This is IModelDoc2.GetType, which returns the document type as an int, not the CLR
            // type.
            if (doc.GetType() != (int)SwConst.swDocumentTypes_e.swDocASSEMBLY) { Msg.Warn(L.T("Sw.NeedAssembly")); return null; }
            return doc;
        }

        public static void OpenBom(ISldWorks app)
        {
            new BcBomWindow(app, BcSettings.Load()).ShowDialogOwned();
        }

        // Level numbering: options dialog, planning, preview, then writing;
        // BomCraft is reopened afterwards when asked for.
        public static bool LevelNumbering(ISldWorks app, BcSettings s, bool reopenBom)
        {
            var asm = ActiveAssembly(app);
            if (asm == null) return false;
            // The options are edited on a clone. The stored settings change only when the user
            // asks for them to be remembered.
            var level = s.Level.Clone();
            if (!BcLevelEngine.EditOptions(level, true, out bool remember)) return false;
            if (remember)
            {
                s.Level = level.Clone();
                // A failed save is ignored, and the run continues with the options just chosen.
                try { s.Save(); } catch { }
            }

            // Planning can take a while on a big tree, so it runs as a job.
            BcLevelPlan plan = null;
            JobRunner.Run(L.T("BC.Level.Title"), ctx => plan = BcLevelEngine.Plan(asm, level, ctx), true);
            // Plan stays null if the job did not finish planning, and nothing further happens.
            if (plan == null) return false;
            if (plan.Assignments.Count == 0)
            {
                Msg.Info(L.T("BC.Level.Nothing"));
                return false;
            }

            // An assignment counts as changing only if a field that will be written differs from
            // its current value. A missing current value counts as "", so writing level "1.2" over
            // nothing counts.
            int changing = plan.Assignments.Count(a =>
            {
                plan.Current.TryGetValue(a, out var cur);
                return (level.WriteLevel && a.Level != null && a.Level != (cur.Item1 ?? ""))
                    || (level.WriteQty && a.Qty != null && a.Qty != (cur.Item2 ?? ""));
            });

            // Nothing is written before the preview is confirmed.
            var preview = new BcTableWindow(L.T("BC.Level.PreviewTitle"),
                L.F("BC.Level.PreviewSummary", plan.Assignments.Count, changing,
                    LevelLogic.Format(new[] { 1, 2, 3 }, level)),
                BcLevelEngine.PreviewTable(plan), L.T("Common.Apply"), changing > 0);
            // Apply is enabled only when at least one value changes. Closing the preview without
            // applying writes nothing.
            if (preview.ShowDialogOwned() != true) return false;

            JobRunner.Run(L.T("BC.Level.Title"), ctx => BcLevelEngine.Apply(plan, s, ctx), false);
            if (reopenBom && level.ReopenBomManager) OpenBom(app);
            return true;
        }

        public static void ErpExport(ISldWorks app, BcSettings s)
        {
            new BcErpWindow(app, s, true).ShowDialogOwned();
        }

        public static void AddFromErp(ISldWorks app, BcSettings s)
        {
            var asm = ActiveAssembly(app);
            if (asm != null) BcErpAdd.Run(app, asm, s);
        }

        public static void Settings(ISldWorks app)
        {
            new BcSettingsWindow(app, BcSettings.Load()).ShowDialogOwned();
        }
    }
}
