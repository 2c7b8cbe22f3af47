/*
 * Applies or removes a colour, as material property values, on the faces, bodies or components in
 * the active selection, or on the whole document. Targets turns the selection into Hit records,
 * choosing a kind for each item when the command is Auto. Apply and Remove both walk that list,
 * with the configuration scope taken from the settings. Apply builds each new value array through
 * ColorCatalog.MaterialValues from the current one and gathers the documents it touched. It can
 * then write a rendered colour text into a file-scope custom property of each of those documents
 * that is not a drawing. Both methods finish by marking the model dirty and redrawing it.
 */
using System;
using System.Collections.Generic;
using Sofa.Core.Logging;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Sw;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>
    /// Renklendirme: aktif seçimdeki yüz/gövde/bileşene veya belge düzeyine
    /// renk uygular ya da siler. Yapılandırma seçeneği ayarlardan gelir;
    /// istenirse renk, belgeye özellik olarak da yazılır.
    /// </summary>
    internal static class ColorApplier
    {
        /// <summary>
        /// One resolved target: the kind chosen for it, the selected face or body, and the owning
        /// component where there is one.
        /// </summary>
        private sealed class Hit
        {
            public ColorTarget Target;
            public object Obj;          // yüz veya gövde
            public IComponent2 Comp;    // bileşen hedefleri için
        }

        /// <summary>Seçimdeki nesneleri komuta göre çözer.</summary>
        private static List<Hit> Targets(IModelDoc2 model, ColorTarget target)
        {
            var list = new List<Hit>();
            // A Document command ignores the selection entirely.
            if (target == ColorTarget.Document)
            {
                list.Add(new Hit { Target = ColorTarget.Document });
                return list;
            }

            var selMgr = model.SelectionManager as ISelectionMgr;
            // Selection indices run from 1 to n here, and -1 asks for items of any selection mark.
            int n = selMgr != null ? selMgr.GetSelectedObjectCount2(-1) : 0;
            // Component names already handled, so a component picked through several of its faces
            // is coloured only once.
            var seenComp = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 1; i <= n; i++)
            {
                int type = selMgr.GetSelectedObjectType3(i, -1);
                object obj = null; IComponent2 comp = null;
                // Either call may throw for some selection types; the value then stays null and
                // the checks below skip the item.
                try { obj = selMgr.GetSelectedObject6(i, -1); } catch { }
                try { comp = selMgr.GetSelectedObjectsComponent4(i, -1) as IComponent2; } catch { }

                ColorTarget t = target;
                // Auto resolves faces to Face, solid bodies to Body, and anything else that
                // belongs to a component to Component; every other item is skipped.
                if (t == ColorTarget.Auto)
                {
                    if (type == (int)swSelectType_e.swSelFACES) t = ColorTarget.Face;
                    else if (type == (int)swSelectType_e.swSelSOLIDBODIES) t = ColorTarget.Body;
                    else if (comp != null) t = ColorTarget.Component;
                    else continue;
                }

                if (t == ColorTarget.Face && !(obj is IFace2)) continue;
                if (t == ColorTarget.Body)
                {
                    // Yüz seçilmişse sahibi olan gövdeye çıkılır.
                    var face0 = obj as IFace2;
                    // A face selected under a Body command is replaced by the body that owns it.
                    if (face0 != null) obj = face0.GetBody();
                    if (!(obj is IBody2)) continue;
                }
                if (t == ColorTarget.Component)
                {
                    if (comp == null) comp = obj as IComponent2;
                    // A component is keyed by Name2, so a second selection inside the same
                    // component is dropped.
                    if (comp == null || !seenComp.Add(comp.Name2)) continue;
                }
                list.Add(new Hit { Target = t, Obj = obj, Comp = comp });
            }

            // Falls back to the document only when nothing was selected; if items were selected
            // but none qualified, the list stays empty and nothing is coloured.
            if (list.Count == 0 && n == 0) list.Add(new Hit { Target = ColorTarget.Document });
            return list;
        }

        /// <summary>Renkleri uygular; istenirse renk metni özellik olarak da yazılır.</summary>
        public static int Apply(IModelDoc2 model, ColorEntry c, string palette, ColorTarget target, WtSettings s, out string message)
        {
            int cfg = s.ColorAllConfigs ? (int)swInConfigurationOpts_e.swAllConfiguration : (int)swInConfigurationOpts_e.swThisConfiguration;
            // Documents whose colour property will be written, each held once.
            var propDocs = new HashSet<IModelDoc2>();
            int done = 0, failed = 0;

            foreach (Hit h in Targets(model, target))
            {
                try
                {
                    switch (h.Target)
                    {
                        case ColorTarget.Face:
                            {
                                IFace2 f = (IFace2)h.Obj;
                                // Reads the face's current values for the scope and passes them to
                                // MaterialValues, which returns the array that is written back.
                                f.SetMaterialPropertyValues2(ColorCatalog.MaterialValues(c, s, f.GetMaterialPropertyValues2(cfg, null) as double[]), cfg, null);
                                AddPropDoc(propDocs, model, h.Comp); break;
                            }
                        case ColorTarget.Body:
                            {
                                IBody2 b = (IBody2)h.Obj;
                                b.MaterialPropertyValues2 = ColorCatalog.MaterialValues(c, s, b.MaterialPropertyValues2 as double[]);
                                AddPropDoc(propDocs, model, h.Comp); break;
                            }
                        case ColorTarget.Component:
                            {
                                IComponent2 comp = h.Comp;
                                // With ColorPartLevel on and the component's model loaded, the
                                // colour goes into the part document itself, which is then flagged
                                // for saving. Otherwise it is set as an override on the component
                                // in the assembly.
                                var partDoc = s.ColorPartLevel ? comp.GetModelDoc2() as IModelDoc2 : null;
                                if (partDoc != null)
                                {
                                    partDoc.Extension.SetMaterialPropertyValues(
                                        ColorCatalog.MaterialValues(c, s, partDoc.Extension.GetMaterialPropertyValues(cfg, null) as double[]), cfg, null);
                                    partDoc.SetSaveFlag();
                                }
                                else
                                {
                                    comp.SetMaterialPropertyValues2(ColorCatalog.MaterialValues(c, s, comp.GetMaterialPropertyValues2(cfg, null) as double[]), cfg, null);
                                }
                                AddPropDoc(propDocs, model, comp); break;
                            }
                        default:
                            {
                                // Reached for Document targets; Targets never returns Auto.
                                model.Extension.SetMaterialPropertyValues(ColorCatalog.MaterialValues(c, s, model.Extension.GetMaterialPropertyValues(cfg, null) as double[]), cfg, null);
                                propDocs.Add(model); break;
                            }
                    }
                    // Counts only targets whose calls did not throw; a failure is logged and
                    // counted, and the loop goes on.
                    done++;
                }
                catch (Exception ex) { failed++; Log.Warn("Renk uygulanamadı: " + ex.Message); }
            }

            // Renk özelliğini ilgili belgelere yaz (çizimler hariç)
            int propWritten = 0;
            // The property is written only when the option is on, a property name is set, and at
            // least one target succeeded.
            if (s.ColorWriteProperty && !string.IsNullOrWhiteSpace(s.ColorProperty) && done > 0)
            {
                string val = ColorCatalog.RenderProperty(s.ColorPropertyTemplate, c, palette);
                foreach (IModelDoc2 d in propDocs)
                {
                    try
                    {
                        if (WtSw.IsDrawing(d)) continue;
                        var mgr = SwProps.Manager(d, PropScope.FileScope);
                        // Only documents where Set reports success are counted and flagged for
                        // saving.
                        if (SwProps.Set(mgr, s.ColorProperty.Trim(), val))
                        {
                            propWritten++; d.SetSaveFlag();
                        }
                    }
                    catch { }
                }
            }

            model.SetSaveFlag();
            model.GraphicsRedraw2();
            // With done 3, propWritten 2 and failed 1, the message has three parts joined by " ·
            // "; parts whose count is zero are left out.
            message = L.F("WT.Color.Applied", c.ToString(), done)
                    + (propWritten > 0 ? " · " + L.F("WT.Color.PropWritten", propWritten) : "")
                    + (failed > 0 ? " · " + L.F("WT.Color.Failed", failed) : "");
            return done;
        }

        /// <summary>
        /// Adds the component's own document when it is loaded, and the open model otherwise.
        /// </summary>
        private static void AddPropDoc(HashSet<IModelDoc2> set, IModelDoc2 model, IComponent2 comp)
        {
            var d = comp?.GetModelDoc2() as IModelDoc2;
            set.Add(d ?? model);
        }

        /// <summary>
        /// Uses the same targets and scope as Apply. Only removals that return true are counted,
        /// and exceptions are swallowed without being counted.
        /// </summary>
        public static int Remove(IModelDoc2 model, ColorTarget target, WtSettings s)
        {
            int cfg = s.ColorAllConfigs ? (int)swInConfigurationOpts_e.swAllConfiguration : (int)swInConfigurationOpts_e.swThisConfiguration;
            int done = 0;
            foreach (Hit h in Targets(model, target))
            {
                try
                {
                    bool ok;
                    switch (h.Target)
                    {
                        case ColorTarget.Face: ok = ((IFace2)h.Obj).RemoveMaterialProperty2(cfg, null); break;
                        case ColorTarget.Body: ok = ((IBody2)h.Obj).RemoveMaterialProperty(cfg, null); break;
                        // Follows Apply's choice: with part-level on and a loaded model, the part
                        // document's colour is removed; otherwise the component's override is
                        // removed.
                        case ColorTarget.Component: ok = s.ColorPartLevel && h.Comp.GetModelDoc2() is IModelDoc2 pd ? pd.Extension.RemoveMaterialProperty(cfg, null) : h.Comp.RemoveMaterialProperty2(cfg, null); break;
                        default: ok = model.Extension.RemoveMaterialProperty(cfg, null); break;
                    }
                    if (ok) done++;
                }
                catch { }
            }

            model.SetSaveFlag();
            model.GraphicsRedraw2();
            return done;
        }
    }
}
