/*
 * Reads part, assembly and drawing files through the SolidWorks Document Manager instead of
 * loading them into SolidWorks. One application object is created through COM and cached together
 * with the license key it was made with. Each reader gets its document from Open, which maps the
 * file extension to a Document Manager type, and closes it in a finally block that ignores close
 * errors. Callers get external references, property values, a PNG preview or summary fields.
 */
using Sofa.Sw;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroBex.Modules.WorkTools
{
	// Document Manager işlemlerinin tamamı bu sınıfta.

	internal static class WtDm
	{
		private static SolidWorks.Interop.swdocumentmgr.SwDMApplication _app;
		private static string _key;

		/// <summary>
		/// The cached application is reused only when the key matches exactly as passed; a
		/// different key builds a new one. The key is trimmed only for the license call, not for
		/// the cache comparison. Throws if the key is blank or the class factory is not registered.
		/// </summary>
		public static SolidWorks.Interop.swdocumentmgr.SwDMApplication App(string key)
		{
			if (_app != null && _key == key) return _app;
			if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Document Manager key missing");
			var t = Type.GetTypeFromProgID("SwDocumentMgr.SwDMClassFactory")
				?? throw new InvalidOperationException("Document Manager not installed");
			var f = (SolidWorks.Interop.swdocumentmgr.ISwDMClassFactory)Activator.CreateInstance(t);
			_app = f.GetApplication(key.Trim());
			_key = key;
			return _app;
		}

		/// <summary>
		/// Any failure from App becomes false, with its message in error.
		/// </summary>
		public static bool IsAvailable(string key, out string error)
		{
			error = null;
			try { return App(key) != null; }
			catch (Exception e) { error = e.Message; return false; }
		}

		private static SolidWorks.Interop.swdocumentmgr.SwDmDocumentType DmType(string path)
		{
			switch (SwDocs.TypeFromPath(path))
			{
				case SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART: return SolidWorks.Interop.swdocumentmgr.SwDmDocumentType.swDmDocumentPart;
				case SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY: return SolidWorks.Interop.swdocumentmgr.SwDmDocumentType.swDmDocumentAssembly;
				case SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING: return SolidWorks.Interop.swdocumentmgr.SwDmDocumentType.swDmDocumentDrawing;
				default: return SolidWorks.Interop.swdocumentmgr.SwDmDocumentType.swDmDocumentUnknown;
			}
		}

		private static SolidWorks.Interop.swdocumentmgr.SwDMDocument Open(string path, string key)
		{
			SolidWorks.Interop.swdocumentmgr.SwDmDocumentOpenError err;
			// A null document throws IOException carrying the open error, so Open never returns
			// null.
			var doc = App(key).GetDocument(path, DmType(path), true, out err);
			if (doc == null) throw new System.IO.IOException("Document Manager: " + err);
			return doc;
		}

		// Dosyanın dış referansları.
		public static List<string> ExternalReferences(string path, string key)
		{
			var doc = Open(path, key);
			try
			{
				var so = App(key).GetSearchOptionObject();
				so.SearchFilters = 2 | 8 | 16 | 64;
				var dir = System.IO.Path.GetDirectoryName(path);
				// Adds the file's own folder to the search paths, so references are also looked up
				// beside it.
				if (!string.IsNullOrEmpty(dir)) so.AddSearchPath(dir);
				var arr = doc.GetAllExternalReferences(so) as object[];
				// Non-string and empty entries are dropped and duplicates removed ignoring case; a
				// null array gives an empty list.
				return arr?.OfType<string>().Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
			}
			finally { try { doc.CloseDoc(); } catch { } }
		}

		// Belgeden özellikleri adıyla okur.
		public static Dictionary<string, string> ReadProps(string path, string key, IList<string> names, bool configs)
		{
			var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Names match ignoring case. A property's resolved value is preferred over its raw
			// text, and empty values are skipped.
			if (names == null || names.Count == 0) return result;
			using (var doc = new DmPropDocument(path, key, true))
			{
				// 1) Belge özelleri
				foreach (var p in doc.Read(PropScope.FileScope))
					if (p.Name != null && names.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
						if (!string.IsNullOrEmpty(p.Resolved ?? p.Raw)) result[p.Name] = p.Resolved ?? p.Raw;

				// 2) Konfigürasyon özelleri — sadece dosya özelinde yoksa.
				if (configs && result.Count < names.Count)
				{
					// Configuration scopes are read only while some names are still unfound. The
					// first configuration with a non-empty value wins, later ones never overwrite
					// it, and no configuration value replaces a file-level one. E.g. names
					// {Material, Mass} with only Material at file level: count 1 < 2, so
					// configurations are searched for Mass alone.
					foreach (var sc in doc.Scopes(true, false).Where(s => s.Kind == PropScopeKind.Config))
					{
						foreach (var p in doc.Read(sc))
							if (p.Name != null && !result.ContainsKey(p.Name) && names.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
								if (!string.IsNullOrEmpty(p.Resolved ?? p.Raw)) result[p.Name] = p.Resolved ?? p.Raw;
					}
				}
			}
			return result;
		}

		// Model önizlemesi PNG — dosyayı AÇMAZ, en hızlı yol.
		public static byte[] PreviewPng(string path, string key)
		{
			var doc = Open(path, key);
			try
			{
				// Preview bytes need the ISwDMDocument11 interface; without it, on a preview error
				// or on empty bytes the method returns null.
				var d11 = doc as SolidWorks.Interop.swdocumentmgr.ISwDMDocument11;
				if (d11 != null)
				{
					SolidWorks.Interop.swdocumentmgr.SwDmPreviewError e;
					var bytes = d11.GetPreviewPNGBitmapBytes(out e) as byte[];
					if (e == SolidWorks.Interop.swdocumentmgr.SwDmPreviewError.swDmPreviewErrorNone && bytes != null && bytes.Length > 0) return bytes;
				}
				return null;
			}
			finally { try { doc.CloseDoc(); } catch { } }
		}

		// Belge bilgisi (yazar vb.).
		public static Dictionary<string, string> Summary(string path, string key)
		{
			var doc = Open(path, key);
			// Values are copied straight from the document, so any of the four may be null or
			// empty.
			try { return new Dictionary<string, string> { ["Author"] = doc.Author, ["LastSavedBy"] = doc.LastSavedBy, ["CreationDate"] = doc.CreationDate, ["LastSavedDate"] = doc.LastSavedDate }; }
			finally { try { doc.CloseDoc(); } catch { } }
		}
	}
}
