/*
 * Collects a SolidWorks model's reference tree through PackAndGo into CloneItem records, then
 * later saves copies under the target paths stored on those items. Collect runs once and builds a
 * CloneSource holding the options and, for each document, whether it is virtual, toolbox, library
 * or included. Run builds a fresh PackAndGo with the same drawing and suppressed scope and matches
 * its document names back to items by SwDocs.Key. It then saves, reports a status for each file,
 * and may pass the created files to UpdateProperties. EnsureSaved and InVault are separate checks
 * on a model and a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Pdm;
using Sofa.Sw;
using swconst = SolidWorks.Interop.swconst;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>좌트리가 읽은 한 모델 — 수집 옵션 + 한 번 뽑은 캐시</summary>
    internal sealed class CloneSource
    {
        /// <summary>
        /// TopPath is the model's path at collection time; Collect and its sort use it to find the
        /// top document.
        /// </summary>
        public SolidWorks.Interop.sldworks.IModelDoc2 Model;
        public string TopPath;
        /// <summary>
        /// Kept so Run can rebuild PackAndGo with the scope used at collection; documents a wider
        /// scope lists have no matching item and get an empty name.
        /// </summary>
        public bool IncludeDrawings, IncludeSuppressed;
        public List<CloneItem> Items = new List<CloneItem>();
    }

    /// <summary>
    /// 복제/이름 바꾸기/이동 — SW PackAndGo.
    /// 트리 수집은 여기서 한 번만 하고 좌(표)·우(계획)가 그대로 나눠 쓴다.
    /// PDM은 손대지 않는다 — 결과 패키지를 Vault에 넣는 일은 Sofa가 한다.
    /// </summary>
    internal static class CloneEngine
    {
        // ---------- 수집 ----------
        public static CloneSource Collect(SolidWorks.Interop.sldworks.IModelDoc2 model, CloneOptions opt)
        {
            var src = new CloneSource
            {
                Model = model, TopPath = model.GetPathName(),
                IncludeDrawings = opt.IncludeDrawings, IncludeSuppressed = opt.IncludeSuppressed,
            };
            var pg = Create(model, opt);
            pg.GetDocumentNames(out var n);
            var list = SwDocs.ToObjects(n).OfType<string>().ToList();

            // The second array is read as per-document flags in the same order as the names, with
            // 1 marking a virtual component.
            pg.GetDocumentSaveToNames(out var np, out var nv);
            var virt = ToInts(nv);
            var tbRoot = WtSw.ToolboxFolder();

            for (int i = 0; i < list.Count; i++)
            {
                string path = list[i];
                var it = new CloneItem { SourcePath = path, Kind = CloneItem.KindFromPath(path) };
                // If the flag array is shorter than the name list, the extra documents count as
                // not virtual.
                it.IsVirtual = i < virt.Length && virt[i] == 1;
                var odm = SwDocs.App.GetOpenDocumentByName(path) as SolidWorks.Interop.sldworks.IModelDoc2;
                // A document counts as toolbox if its open copy reports so or its path lies under
                // the toolbox folder; a blank folder skips the path test.
                it.IsToolbox = (odm != null && SwDocs.IsToolbox(odm))
                    || (!string.IsNullOrWhiteSpace(tbRoot) && ClonePlan.IsUnder(path, tbRoot));
                it.IsLibrary = opt.LibraryFolders.Any(f => ClonePlan.IsUnder(path, f));
                bool isTop = string.Equals(path, src.TopPath, StringComparison.OrdinalIgnoreCase);
                // The top document is always included. Any other document is excluded if it is
                // toolbox and SkipToolbox is set, or library and SkipLibrary is set; a library
                // part with SkipLibrary true gets Include false.
                it.Include = isTop || ((!it.IsToolbox || !opt.SkipToolbox) && (!it.IsLibrary || !opt.SkipLibrary));
                src.Items.Add(it);
            }
            // 최상위 문서 먼저, 그다음 어셈블리, 부품, 도면 순(이름순 정렬)
            src.Items = src.Items
                .OrderBy(i => string.Equals(i.SourcePath, src.TopPath, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(i => i.Kind == CloneKind.Drawing ? 2 : (i.Kind == CloneKind.Assembly ? 0 : 1))
                .ThenBy(i => i.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return src;
        }

        /// <summary>
        /// Builds a PackAndGo for the model with the option flags applied; toolbox components are
        /// included exactly when SkipToolbox is off, and simulation results are always left out.
        /// </summary>
        static SolidWorks.Interop.sldworks.PackAndGo Create(
            SolidWorks.Interop.sldworks.IModelDoc2 model, CloneOptions opt)
        {
            var pg = model.Extension.GetPackAndGo();
            if (pg == null) throw new InvalidOperationException("GetPackAndGo returned null");
            pg.IncludeDrawings = opt.IncludeDrawings;
            pg.IncludeSuppressed = opt.IncludeSuppressed;
            pg.IncludeToolboxComponents = !opt.SkipToolbox;
            pg.IncludeSimulationResults = false;
            return pg;
        }

        /// <summary>
        /// Passes an int[] through; otherwise converts each element, and any that fails becomes -1,
        /// so {1, "x"} gives {1, -1}.
        /// </summary>
        static int[] ToInts(object o)
        {
            if (o is int[] a) return a;
            return SwDocs.ToObjects(o).Select(x => { try { return Convert.ToInt32(x); } catch { return -1; } }).ToArray();
        }

        // ---------- 이름 토큰: prop:PART NO (미리보기가 파일을 열어보지 않도록 쓰는 곳) ----------
        public static string PropToken(CloneItem it, string name, string arg)
        {
            // Answers only prop tokens with an argument; any other token returns null.
            if (!string.Equals(name, "prop", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(arg)) return null;
            // 이미 SW로 열린 문서면 그대로(버전 해석) — 미리보기가 파일을 또 열지 않도록
            var odm = SwDocs.App?.GetOpenDocumentByName(it.SourcePath) as SolidWorks.Interop.sldworks.IModelDoc2;
            string v = odm != null ? WtSw.Prop(odm, arg, null) : null;
            // The item's Props cache gets an empty string when the document is not open or has no
            // value, while the call itself returns null.
            it.Props[arg] = v ?? "";
            return v;
        }

        // ---------- 실행 ----------
        /// <summary>계획대로 복제. 반환: 만들어진 파일 목록</summary>
        public static List<string> Run(CloneSource src, CloneOptions opt, string targetFolder,
            string dmKey, JobContext ctx)
        {
            var made = new List<string>();
            var model = src.Model;

            ctx.StepName = L.T("WT.Clone.Copying");
            ctx.SetCurrent(Path.GetFileName(src.TopPath));
            // 출력 이름 — 미리보기와 SAME(한 번만 채점한 계획). SAME은 트리 원본 이름 그대로
            var pg = Create(model, new CloneOptions
            {
                IncludeDrawings = src.IncludeDrawings, IncludeSuppressed = src.IncludeSuppressed,
                SkipToolbox = opt.SkipToolbox,
            });
            pg.GetDocumentNames(out var names);
            var list = SwDocs.ToObjects(names).OfType<string>().ToList();
            // Items sharing a key keep the first one.
            var byKey = src.Items.GroupBy(i => SwDocs.Key(i.SourcePath)).ToDictionary(g => g.Key, g => g.First());
            var newNames = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A document gets its planned TargetPath only when it matches an item that is
                // included; otherwise its name stays empty.
                newNames[i] = byKey.TryGetValue(SwDocs.Key(list[i]), out var it) && it.Include ? it.TargetPath ?? "" : "";
                if (newNames[i].Length > 0)
                {
                    // Directory creation failures are ignored here; they surface later as a save
                    // status.
                    try { Directory.CreateDirectory(Path.GetDirectoryName(newNames[i])); } catch { }
                    // With Overwrite, an existing target has read-only cleared and is deleted; if
                    // that fails the error is logged and the name is emptied so that document is
                    // not saved.
                    if (opt.Overwrite && File.Exists(newNames[i]))
                    {
                        try { File.SetAttributes(newNames[i], FileAttributes.Normal); File.Delete(newNames[i]); }
                        catch (Exception ex) { ctx.Error(newNames[i], ex); newNames[i] = ""; }
                    }
                }
            }
            // When no document has a name, nothing is saved and the empty list is returned with a
            // warning.
            if (!newNames.Any(s => s.Length > 0))
            {
                ctx.Warn("", L.T("WT.Clone.Nothing"));
                return made;
            }

            // A blank target folder falls back to the directory of the first non-empty name.
            pg.SetSaveToName(true, string.IsNullOrWhiteSpace(targetFolder)
                ? Path.GetDirectoryName(newNames.First(s => s.Length > 0)) : targetFolder);
            pg.FlattenToSingleFolder = opt.Flatten;
            // Prefix and suffix are cleared so the full names set below are used unchanged.
            pg.AddPrefix = "";
            pg.AddSuffix = "";
            if (!pg.SetDocumentSaveToNames(newNames))
                throw new InvalidOperationException(L.T("WT.Clone.SetNamesFailed"));

            // One status per document, in the same order as the names.
            int[] st = ToInts(model.Extension.SavePackAndGo(pg));
            for (int i = 0; i < list.Count; i++)
            {
                if (newNames[i].Length == 0)
                {
                    // 이름 관리 밖(포함 안 함) — 원본 참조 유지가 SW 기본 동작
                    if (byKey.TryGetValue(SwDocs.Key(list[i]), out var it) && !it.Include)
                        ctx.Skip(list[i], L.T("WT.Clone.KeptReference"));
                    continue;
                }
                // A missing status entry is replaced by Succeed when the file exists, else -1; a
                // shorter status array therefore still reports existing files as made.
                int s = (st != null && i < st.Length) ? st[i] : (File.Exists(newNames[i]) ? (int)swconst.swPackAndGoSaveStatus_e.swPackAndGoSaveStatus_Succeed : -1);
                // A -1 from a failed conversion also counts as success when the target file
                // exists.
                if (s == (int)swconst.swPackAndGoSaveStatus_e.swPackAndGoSaveStatus_Succeed || (s == -1 && File.Exists(newNames[i])))
                {
                    made.Add(newNames[i]);
                    ctx.Ok(list[i], "→ " + newNames[i]);
                }
                else ctx.Error(list[i], L.F("WT.Clone.SaveStatus", (swconst.swPackAndGoSaveStatus_e)s));
            }

            // 라벨 갱신 — 만들어진 파일 쪽만 INTERMEDIATE로 열어 쓰고(SetSaveAs 금지)
            if (opt.PropertyUpdates.Any(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Name)))
                UpdateProperties(made, src, opt, dmKey, ctx);

            return made;
        }

        /// <summary>
        /// 복제된 파일에 속성 라벨을 채운다 — 한 문서 INTERMEDIATE
        /// (대량 수정인데 일반 모드는 쓸 때마다 재계산/재빌드 = 매우 느림).
        /// </summary>
        static void UpdateProperties(List<string> files, CloneSource src, CloneOptions opt,
            string dmKey, JobContext ctx)
        {
            ctx.StepName = L.T("WT.Clone.Props");
            var ups = opt.PropertyUpdates.Where(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Name)).ToList();
            // 복제 파일 ↔ 트리 항목(순번/원본 이름 토큰용)
            var byTarget = src.Items.Where(i => i.Include && !string.IsNullOrEmpty(i.TargetPath))
                .GroupBy(i => SwDocs.Key(i.TargetPath)).ToDictionary(g => g.Key, g => g.First());
            ctx.Total = files.Count;
            foreach (var f in files)
            {
                ctx.Check();
                ctx.SetCurrent(Path.GetFileName(f));
                byTarget.TryGetValue(SwDocs.Key(f), out var item);
                // Files with no matching item use sequence 0 and empty old names.
                long seq = item?.Seq ?? 0;
                try
                {
                    // Drawings are skipped but still counted as a step so progress reaches Total.
                    if (SwDocs.IsDrawing(f)) { ctx.Step(null); continue; }   // 도면 라벨은 시트 속성
                    Sofa.Sw.IPropDocument doc;
                    // With a key, properties are edited through DmPropDocument; without one
                    // SwPropDocument is used, and files with a same-named document open are
                    // skipped with a warning.
                    if (!string.IsNullOrWhiteSpace(dmKey))
                    {
                        doc = new DmPropDocument(f, dmKey, false);
                    }
                    else
                    {
                        // 열린 버전 보호
                        if (WtSw.OpenDocWithSameName(f) != null) { ctx.Warn(f, L.T("WT.Clone.PropsNeedDm")); ctx.Step(null); continue; }
                        doc = new SwPropDocument(f, false);
                    }
                    using (doc)
                    {
                        // 기존 값(토큰 {newname}/{oldname}/{prop:X} 해석용 — 새 이름이 원본보다 짧아도 안전)
                        var vals = doc.Read(Sofa.Sw.PropScope.FileScope)
                            .Where(v => v.Name != null)
                            .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First().Resolved ?? g.First().Raw, StringComparer.OrdinalIgnoreCase);
                        int done = 0;
                        foreach (var p in ups)
                        {
                            // 치환 한 벌(Sofa.Core.Text.TokenTemplate). 출처별로 새 이름(PRODUCT NAME 등)
                            string val = TokenTemplate.Render(p.Template, (name, arg) =>
                            {
                                // Token names match case-insensitively; oldname and origname are
                                // aliases, and unknown names return null.
                                switch ((name ?? "").ToLowerInvariant())
                                {
                                    case "newname": return Path.GetFileNameWithoutExtension(f);
                                    case "oldname": case "origname": return item != null ? item.OrigName : "";
                                    case "oldpath": return item?.SourcePath ?? "";
                                    case "seq": return RenameEngine.FormatSeq(seq, arg);
                                    case "prop": return arg != null && vals.TryGetValue(arg, out var v2) ? v2 : "";
                                    default: return null;
                                }
                            });
                            // The property name is trimmed and only successful writes are counted.
                            if (doc.Set(Sofa.Sw.PropScope.FileScope, p.Name.Trim(), val, null)) done++;
                        }
                        // The file is saved only when at least one property was written.
                        if (done > 0)
                        {
                            if (doc.Save(out var serr)) ctx.Ok(f, L.F("WT.Clone.PropsWritten", done));
                            else ctx.Error(f, L.F("Sw.SaveFailed", serr));
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(f, ex); }
                ctx.Step(null);
            }
        }

        // ---------- 환경 가드 ----------
        /// <summary>저장 안 된 문서면 저장 묻기. 계속 진행해도 되면 true</summary>
        public static bool EnsureSaved(SolidWorks.Interop.sldworks.IModelDoc2 model)
        {
            // A model that was never saved has no path, so the user is warned and the call returns
            // false.
            if (string.IsNullOrEmpty(model.GetPathName()))
            {
                Msg.Warn(L.T("WT.SaveFirst"));
                return false;
            }
            // No pending changes means nothing to ask.
            if (!model.GetSaveFlag()) return true;
            var ans = Msg.Ask(L.T("WT.UnsavedAsk"));
            // Ask yields null to cancel, true to save first, and false to continue without saving;
            // a failed save reports the error and returns false.
            if (ans == null) return false;
            if (ans == true && !SwDocs.Save(model, out var serr))
            {
                Msg.Error(L.F("Sw.SaveFailed", serr), null);
                return false;
            }
            return true;
        }

        public static bool InVault(string path)
        {
            // An empty path or any exception from the vault lookup gives false.
            try { return !string.IsNullOrEmpty(path) && PdmFiles.IsInVault(path); }
            catch { return false; }
        }
    }
}
