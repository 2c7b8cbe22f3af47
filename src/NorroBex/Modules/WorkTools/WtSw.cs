/*
 * Groups SolidWorks helpers for this module: document type tests, reading the current selection,
 * opening and locating files, inserting, replacing, hiding and showing assembly components, and
 * reading custom properties. Everything goes through the shared SwDocs application. Several
 * methods wrap single COM calls in try/catch and skip the failing item, so one unreadable
 * component does not stop a loop. The selection-based methods build on SelectedComponents, which
 * keeps each instance name once.
 */
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using Sofa.Sw;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace NorroBex.Modules.WorkTools
{
	// Çalışma Paketi'nin yalnız bu modüle özel SolidWorks yardımcıları.
	internal static class WtSw
	{
		public static SolidWorks.Interop.sldworks.ISldWorks App { get { return SwDocs.App; } }
		public static SolidWorks.Interop.sldworks.IModelDoc2 Active { get { return App?.ActiveDoc as SolidWorks.Interop.sldworks.IModelDoc2; } }

		/// <summary>
		/// GetType returns the document type as an int, compared with swDocumentTypes_e; a null
		/// model is none of the three.
		/// </summary>
		public static bool IsAssembly(SolidWorks.Interop.sldworks.IModelDoc2 m) { return m != null && m.GetType() == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY; }
		public static bool IsPart(SolidWorks.Interop.sldworks.IModelDoc2 m) { return m != null && m.GetType() == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART; }
		public static bool IsDrawing(SolidWorks.Interop.sldworks.IModelDoc2 m) { return m != null && m.GetType() == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING; }

		// Montajda seçili bileşenler — her örnek bir kez.
		public static List<SolidWorks.Interop.sldworks.IComponent2> SelectedComponents(SolidWorks.Interop.sldworks.IModelDoc2 model)
		{
			var list = new List<SolidWorks.Interop.sldworks.IComponent2>();
			if (!IsAssembly(model)) return list;
			var sm = model.SelectionManager as SolidWorks.Interop.sldworks.ISelectionMgr;
			if (sm == null) return list;
			var seen = new HashSet<string>(StringComparer.Ordinal);   // örnek adı — aynı parçanın 5 örneği 5 satır
			// Selection indices start at 1, and mark -1 counts selections with any mark. An item
			// that is not a component, or whose name cannot be read, is skipped.
			int n = sm.GetSelectedObjectCount2(-1);
			for (int i = 1; i <= n; i++)
			{
				SolidWorks.Interop.sldworks.IComponent2 c = null;
				try { c = sm.GetSelectedObjectsComponent4(i, -1) as SolidWorks.Interop.sldworks.IComponent2; }
				catch { continue; }
				if (c == null) continue;
				string p;
				try { p = c.Name2; } catch { continue; }
				if (seen.Add(p)) list.Add(c);
			}
			return list;
		}

		// Seçili bileşenlerin, yoksa aktif belgenin dosya yolları.
		public static List<string> SelectedOrActivePaths(SolidWorks.Interop.sldworks.IModelDoc2 model)
		{
			// Paths are deduplicated ignoring case, so several instances of one part yield one
			// path. With no usable selection the model's own path is used, and an unsaved model
			// with an empty path gives an empty list.
			var paths = SelectedComponents(model).Select(c => SafePath(c)).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			if (paths.Count > 0) return paths;
			var own = model?.GetPathName();
			return !string.IsNullOrEmpty(own) ? new List<string> { own } : new List<string>();
		}

		public static string SafePath(SolidWorks.Interop.sldworks.IComponent2 c)
		{
			// Returns null instead of throwing when the component's path cannot be read; callers
			// filter out empty results.
			try { return c.GetPathName(); } catch { return null; }
		}

		// ── Windows Gezgini'nde göster ─────────────────────────────

		public static void OpenFolder(string path)
		{
			if (string.IsNullOrEmpty(path)) return;
			// Tries the file, then the folder, then the parent folder of a missing path; if none
			// exists nothing is launched.
			if (System.IO.File.Exists(path))
				Process.Start("explorer.exe", "/select,\"" + path + "\"");     // dosyayı seçili göster
			else if (System.IO.Directory.Exists(path))
				Process.Start("explorer.exe", "\"" + path + "\"");
			else if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(path)))
				Process.Start("explorer.exe", "\"" + System.IO.Path.GetDirectoryName(path) + "\"");
		}

		public static bool CopyText(string text)
		{
			// Makes up to five tries 60 ms apart on COMException, about 300 ms in all before
			// giving up; any other exception is logged and ends at once. Null text is copied as
			// empty.
			for (int i = 0; i < 5; i++)   // pano başka uygulama tarafından kilitli olabilir — tekrar dene
			{
				try { System.Windows.Clipboard.SetText(text ?? ""); return true; }
				catch (COMException) { Thread.Sleep(60); }
				catch (Exception e) { Log.Warn("Pano: " + e.Message); return false; }
			}
			return false;
		}

		// Verilen dosyayı (gerekirse konfigürasyonuyla) açar ve etkinleştirir.
		public static SolidWorks.Interop.sldworks.IModelDoc2 OpenVisible(string path, string config = "")
		{
			var app = App;
			if (app == null || string.IsNullOrEmpty(path)) return null;
			var type = SwDocs.TypeFromPath(path);
			// Files that are not SolidWorks documents are handed to the shell's default program,
			// and the method returns null.
			if (type == SolidWorks.Interop.swconst.swDocumentTypes_e.swDocNONE) { Process.Start(path); return null; }
			int err = 0, warn = 0;
			// Opens silently with the given configuration; on failure the error code is shown to
			// the user and null returned. Activation afterwards skips the rebuild, and its errors
			// are ignored so the opened document is still returned.
			var doc = app.OpenDoc6(path, (int)type, (int)SolidWorks.Interop.swconst.swOpenDocOptions_e.swOpenDocOptions_Silent, config ?? "", ref err, ref warn);
			if (doc == null)
			{
				Msg.Warn(L.F("Sw.OpenFailed", err));
				return null;
			}
			int e2 = 0;
			try { app.ActivateDoc3(doc.GetTitle(), false, (int)SolidWorks.Interop.swconst.swRebuildOnActivation_e.swDontRebuildActiveDoc, ref e2); } catch { }
			return doc;
		}

		// Aynı dosya adıyla açık bir belge varsa onu döndürür (çift belge sorununa karşı).
		public static SolidWorks.Interop.sldworks.IModelDoc2 OpenDocWithSameName(string path)
		{
			var app = App;
			if (app == null) return null;
			var fn = System.IO.Path.GetFileName(path);
			foreach (var o in SwDocs.ToObjects(app.GetDocuments()))
			{
				var d = o as SolidWorks.Interop.sldworks.IModelDoc2;
				if (d == null) continue;
				var p = d.GetPathName();
				// Compares file names only, ignoring folder and case, so a same-named file from
				// another folder matches; the first hit wins.
				if (!string.IsNullOrEmpty(p) && string.Equals(System.IO.Path.GetFileName(p), fn, StringComparison.OrdinalIgnoreCase)) return d;
			}
			return null;
		}

		// Bir modelin çizimini bulur: "model.sldprt" → "model.slddrw". Yoksa aynı klasörde adıyla başlayan,
		// sonra ek klasörlerde aynı adlı çizim aranır.
		public static string FindDrawing(string modelPath, IEnumerable<string> extraFolders = null)
		{
			if (string.IsNullOrEmpty(modelPath)) return null;
			// Order: the same-name drawing from SwDocs, then files in the model's folder that
			// start with the base name, shortest path first (e.g. "bracket-A.slddrw" before
			// "bracket-A2.slddrw"), then an exact-name recursive search in each extra folder.
			// Folder access errors just move on to the next source.
			var same = SwDocs.SameNameDrawing(modelPath);
			if (same != null) return same;
			var dir = System.IO.Path.GetDirectoryName(modelPath);
			var baseName = System.IO.Path.GetFileNameWithoutExtension(modelPath);
			try
			{
				var hit = Directory.GetFiles(dir, baseName + "*.slddrw").OrderBy(f => f.Length).FirstOrDefault();
				if (hit != null) return hit;
			}
			catch { }
			foreach (var root in extraFolders ?? Enumerable.Empty<string>())
			{
				try
				{
					if (!Directory.Exists(root)) continue;
					var f = Directory.EnumerateFiles(root, baseName + ".slddrw", System.IO.SearchOption.AllDirectories).FirstOrDefault();
					if (f != null) return f;
				}
				catch { }
			}
			return null;
		}

		// ── Araç kutusu ────────────────────────────────────────────

		// Geçerli montaja parça ekle. Eklenen sayısını döndürür.
		// Dosya ZATEN AÇIK ise, yeniden açmaya çalışmaz — doğrudan ekler.
		public static int InsertComponents(SolidWorks.Interop.sldworks.IModelDoc2 model, IList<string> files, int columns, double pitchM, JobContext ctx)
		{
			var asm = model as SolidWorks.Interop.sldworks.IAssemblyDoc;
			if (asm == null) return 0;
			// Gives one grid position per file, in metres; pts[i] pairs with files[i].
			var pts = GridPlacement.Positions(files.Count, columns, pitchM, 0, 0, 0);   // metre — SW birimi
			int ok = 0;
			if (ctx != null) ctx.Total = files.Count;
			for (int i = 0; i < files.Count; i++)
			{
				ctx?.Check();
				var f = files[i];
				ctx?.SetCurrent(System.IO.Path.GetFileName(f));
				try
				{
					// Files that are not parts or assemblies, and the assembly itself, are
					// skipped. Each skip or error path calls Step before continue, matching the
					// single Step at the end of the loop, so progress reaches Total.
					if (!SwDocs.IsPart(f) && !SwDocs.IsAssembly(f)) { ctx?.Skip(f, L.T("WT.Ins.NotModel")); ctx?.Step(); continue; }
					if (string.Equals(f, model.GetPathName(), StringComparison.OrdinalIgnoreCase)) { ctx?.Skip(f, L.T("WT.Ins.Self")); ctx?.Step(); continue; }
					// Zaten açıksa tekrar AÇMA — aynı isimde ikinci belge oluşur, ekleme başarısız olur.
					if (App.GetOpenDocumentByName(f) == null)
					{
						// A file not yet open under its exact path is opened first, unless another
						// open document already has the same file name; that case is reported as
						// an error instead.
						if (OpenDocWithSameName(f) != null)   // farklı yol, aynı isim — çift belge
						{
							ctx?.Error(f, L.T("WT.SameNameOpen")); ctx?.Step();
							continue;
						}
						var r = SwDocs.Open(f, false, false);
						if (r.Model == null) { ctx?.Error(f, L.F("Sw.OpenFailed", r.Errors)); ctx?.Step(); continue; }
					}
					var (x, y, z) = pts[i];
					// Uses the component's currently selected configuration. A null result counts
					// as a failure; a success adds to the returned count and logs the new instance
					// name.
					var comp = asm.AddComponent5(f, (int)SolidWorks.Interop.swconst.swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig,
					                             "", false, "", x, y, z);
					if (comp != null) { ok++; ctx?.Ok(f, comp.Name2); }
					else ctx?.Error(f, L.T("WT.Ins.Failed"));
				}
				catch (OperationCanceledException) { throw; }   // iptal — üstteki döngünün de duyması için
				catch (Exception e) { ctx?.Error(f, e); }
				ctx?.Step();
			}
			// One rebuild and zoom run after all inserts; errors here are ignored so the count is
			// still returned.
			try { model.ForceRebuild3(true); model.ViewZoomtofit2(); } catch { }
			return ok;
		}

		// Seçili bileşenleri verilen dosyayla değiştirir.
		public static bool ReplaceSelected(SolidWorks.Interop.sldworks.IModelDoc2 model, string file, bool allInstances)
		{
			var asm = model as SolidWorks.Interop.sldworks.IAssemblyDoc;
			if (asm == null || string.IsNullOrEmpty(file)) return false;
			// Configurations are matched by name, and the final true asks SolidWorks to reattach
			// mates; the method returns SolidWorks's own success flag.
			return asm.ReplaceComponents2(file, "", allInstances, (int)SolidWorks.Interop.swconst.swReplaceComponentsConfiguration_e.swReplaceComponentsConfiguration_MatchName, true);
		}

		// Seçili bileşenleri ve üst düzeyini göster, diğer tüm bileşenleri gizle.
		// Gizlenen bileşen sayısını döndürür.
		public static int IsolateSelected(SolidWorks.Interop.sldworks.IModelDoc2 model)
		{
			var asm = model as SolidWorks.Interop.sldworks.IAssemblyDoc;
			var sel = SelectedComponents(model);
			if (asm == null || sel.Count == 0) return 0;

			// keep gathers every ancestor of a selected component, and keepRoot holds the selected
			// names themselves.
			var keep = new HashSet<string>(StringComparer.Ordinal);   // açık tutulacak üstler
			var keepRoot = new HashSet<string>(StringComparer.Ordinal);
			foreach (var c in sel)
			{
				keepRoot.Add(c.Name2);
				var p = c.GetParent();
				while (p != null) { keep.Add(p.Name2); p = p.GetParent(); }
			}
			int changed = 0;
			foreach (SolidWorks.Interop.sldworks.IComponent2 c in SwDocs.ToObjects(asm.GetComponents(false)).OfType<SolidWorks.Interop.sldworks.IComponent2>())
			{
				string n;
				try { n = c.Name2; } catch { continue; }
				// Names are slash-separated paths, so prefix matching also keeps descendants. E.g.
				// selecting "Frame-1/Bolt-2" keeps "Frame-1", "Frame-1/Bolt-2" and anything under
				// it, but hides "Frame-1/Nut-1". Only components that were not already hidden are
				// counted.
				if (keep.Contains(n) || keepRoot.Contains(n) || keepRoot.Any(k => n.StartsWith(k + "/", StringComparison.Ordinal))) continue;
				try { if (c.Visible != (int)SolidWorks.Interop.swconst.swComponentVisibilityState_e.swComponentHidden) { c.Visible = (int)SolidWorks.Interop.swconst.swComponentVisibilityState_e.swComponentHidden; changed++; } } catch { }
			}
			model.ClearSelection2(true);
			model.GraphicsRedraw2();
			return changed;
		}

		// Tüm bileşenleri göster — izolasyonu kaldırır.
		public static int ShowAll(SolidWorks.Interop.sldworks.IModelDoc2 model)
		{
			var asm = model as SolidWorks.Interop.sldworks.IAssemblyDoc;
			if (asm == null) return 0;
			int n = 0;
			foreach (SolidWorks.Interop.sldworks.IComponent2 c in SwDocs.ToObjects(asm.GetComponents(false)).OfType<SolidWorks.Interop.sldworks.IComponent2>())
			{
				// Counts only components switched from hidden to visible; components already shown
				// are left alone.
				try { if (c.Visible == (int)SolidWorks.Interop.swconst.swComponentVisibilityState_e.swComponentHidden) { c.Visible = (int)SolidWorks.Interop.swconst.swComponentVisibilityState_e.swComponentVisible; n++; } } catch { }
			}
			model.GraphicsRedraw2();
			return n;
		}

		public static string ToolboxFolder()
		{
			// Returns null when SolidWorks is not running or the preference cannot be read.
			try { return App?.GetUserPreferenceStringValue((int)SolidWorks.Interop.swconst.swUserPreferenceStringValue_e.swFileLocationsToolbox); }
			catch { return null; }
		}

		public static string SwFilter(bool drawings = true)
		{
			// Localized label first, then the pattern list; drawings adds *.slddrw.
			return L.T("Common.SwFilter") + (drawings ? "|*.sldprt;*.sldasm;*.slddrw" : "|*.sldprt;*.sldasm");
		}

		// Modelde bir özelliğin değeri — önce konfigürasyon, sonra dosya özeli. Yoksa null.
		public static string Prop(SolidWorks.Interop.sldworks.IModelDoc2 model, string name, string config = null)
		{
			if (model == null || string.IsNullOrWhiteSpace(name)) return null;
			try
			{
				if (!IsDrawing(model))
				{
					// Drawings skip the configuration scope. A null config falls back to the
					// active configuration, while an empty one skips the configuration lookup and
					// leaves only the file scope. Any exception yields null.
					var cfg = config ?? SwDocs.ActiveConfigurationName(model);
					if (!string.IsNullOrEmpty(cfg))
					{
						var mgr = SwProps.Manager(model, PropScope.Config(cfg));
						var v = SwProps.Get(mgr, name);
						if (v != null && !string.IsNullOrEmpty(v.Resolved ?? v.Raw)) return v.Resolved ?? v.Raw;
					}
				}
				var mgr2 = SwProps.Manager(model, PropScope.FileScope);
				var v2 = SwProps.Get(mgr2, name);
				return v2?.Resolved ?? v2?.Raw;
			}
			catch { return null; }
		}
	}
}
