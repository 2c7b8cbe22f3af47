/*
 * Turns an assembly's component hierarchy into a TreeNodeData tree for display, with configured
 * property values and optional preview thumbnails on each node. Build reads the hierarchy through
 * SwTree, sets the job's progress total and hands the root to Convert, which recurses depth-first
 * and links each node to its parent. One dictionary is shared across the whole recursion, so a
 * file and configuration pair that repeats in the tree is rendered only once.
 */
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using Sofa.Sw;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace NorroBex.Modules.WorkTools
{
	// SwNode ağacını, ekranın beklediği TreeNodeData ağacına çevirir.

	internal static class TreeBuilder
	{
		public static TreeNodeData Build(SolidWorks.Interop.sldworks.IModelDoc2 asm, WtSettings s, JobContext ctx)
		{
			ctx.StepName = L.T("WT.Tree.Reading");
			ctx.SetCurrent(asm.GetTitle());
			// Components excluded from the BOM are always read and envelopes never are; only
			// suppressed and toolbox components follow the settings.
			var root = SwTree.Build(asm, new SwTreeOptions
			{
				IncludeSuppressed = s.TreeIncludeSuppressed,
				IncludeToolbox = s.TreeIncludeToolbox,
				IncludeExcludedFromBom = true,
				IncludeEnvelope = false,
			});
			var all = new List<SwNode> { root };
			all.AddRange(root.Descendants());
			// Counts the root plus all descendants to match the single Step that Convert makes per
			// node; e.g. a root with 3 parts gives Total 4.
			ctx.Total = all.Count;
			var thumbs = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
			return Convert(root, null, asm, s, thumbs, ctx);
		}

		private static TreeNodeData Convert(SwNode n, TreeNodeData parent, SolidWorks.Interop.sldworks.IModelDoc2 rootModel,
		                                   WtSettings s, Dictionary<string, byte[]> thumbs, JobContext ctx)
		{
			ctx.Check();
			ctx.SetCurrent(n.Name);
			// The root has no parent, so its name comes from the file name without extension;
			// other nodes keep their component name. A null path, configuration or level number
			// becomes an empty string.
			var d = new TreeNodeData
			{
				Name = n.Parent == null ? Path.GetFileNameWithoutExtension(n.Path) : n.Name,
				Path = n.Path ?? "",
				Config = n.Config ?? "",
				LevelNo = n.LevelNo ?? "",
				Level = n.Level,
				QtyInParent = n.QtyInParent,
				TotalQty = n.TotalQty,
				IsAssembly = n.IsAssembly,
				IsToolbox = n.IsToolbox,
				Suppressed = n.Suppressed,
				Parent = parent,
			};

			// Özellikler — parçalarda ve alt montajlarda o belgenin KENDİ özel özellikleri.
			// Kök montajın kendisi için Parent==null → zaten açık model.
			var model = n.Parent == null ? rootModel : n.Model();
			if (model != null)
			{
				foreach (var name in s.TreeProperties)
				{
					// Prop tries the configuration scope, then the file scope; only non-empty
					// values are stored, so a missing property leaves no key.
					var v = WtSw.Prop(model, name, n.Config);
					if (!string.IsNullOrEmpty(v)) d.Props[name] = v;
				}
			}

			if (s.TreeThumbnails && !n.IsVirtual && File.Exists(n.Path))
			{
				// The key joins path and configuration, so two configurations of one part get
				// separate thumbnails.
				var key = n.Path + "|" + n.Config;
				if (!thumbs.TryGetValue(key, out var img))
					thumbs[key] = img = Thumbnail(n.Path, n.Config, s);
				d.Thumb = img;
			}

			ctx.Step();   // ağaç okuma aşamasında ilerleme göster
			foreach (var c in n.Children)
				d.Children.Add(Convert(c, d, rootModel, s, thumbs, ctx));
			return d;
		}

		// ── Küçük önizleme PNG'si ──────────────────────────────────
		//
		// Önce Document Manager'dan önizleme ister — dosyayı AÇMAZ, çok hızlı.
		// Lisans yoksa ya da önizleme boş dönerse
		// SolidWorks'ün kendi önizleme bitmap'ine düşer.

		public static byte[] Thumbnail(string path, string config, WtSettings s)
		{
			// 1) Document Manager
			if (s.HasDmKey)
				try
				{
					var png = WtDm.PreviewPng(path, s.DmLicenseKey);
					if (png != null) return Shrink(png, 128);
				}
				catch (Exception e) { Log.Warn("DM önizleme: " + e.Message); }

			// 2) SolidWorks önizleme bitmap'i
			var tmp = Path.Combine(AppPaths.Temp("WorkTools"), Guid.NewGuid().ToString("N") + ".bmp");
			try
			{
				// This is the fallback when no Document Manager key is set, the call threw or it
				// gave no image. SolidWorks writes a bitmap to a unique temp file, which the
				// finally block deletes on every path; the result is null if neither source
				// succeeds.
				var app = SwDocs.App;
				if (app != null && app.GetPreviewBitmapFile(path, config ?? "", tmp) && File.Exists(tmp))
					return Shrink(File.ReadAllBytes(tmp), 128);
			}
			catch (Exception e) { Log.Warn("Önizleme alınamadı: " + path + " — " + e.Message); }
			finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
			return null;
		}

		private static byte[] Shrink(byte[] data, int max = 128)
		{
			using (var ms = new MemoryStream(data))
			using (var img = Image.FromStream(ms))
			{
				// The scale is capped at 1, so small images are never enlarged; e.g. 512×256 with
				// max 128 gives r 0.25 and a 128×64 result, each side at least 1 pixel.
				double r = Math.Min(1.0, (double)max / Math.Max(img.Width, img.Height));
				int w = Math.Max(1, (int)(img.Width * r)), h = Math.Max(1, (int)(img.Height * r));
				using (var bmp = new Bitmap(w, h))
				{
					using (var g = Graphics.FromImage(bmp))
					{
						g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
						// Filling with white first makes transparent areas of the source come out
						// white in the PNG.
						g.Clear(Color.White);
						g.DrawImage(img, 0, 0, w, h);
					}
					using (var o = new MemoryStream())
					{
						bmp.Save(o, ImageFormat.Png);
						return o.ToArray();
					}
				}
			}
		}
	}
}
