using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Sofa.Sw
{
    /// <summary>
    /// Document helpers shared by every module: the running SOLIDWORKS, file keys and types,
    /// opening / saving documents, configurations and COM array unpacking.
    /// </summary>
    internal static class SwDocs
    {
        /// <summary>The running SOLIDWORKS; set by SwHost.Connect, cleared on disconnect.</summary>
        public static ISldWorks App { get; set; }

        /// <summary>Stable key for a file path: case-insensitive, same rule as SwTree.QuantitiesByFile.</summary>
        public static string Key(string path) => (path ?? "").ToLower();

        public static swDocumentTypes_e TypeFromPath(string path)
        {
            switch ((Path.GetExtension(path ?? "") ?? "").ToLowerInvariant())
            {
                case ".sldprt": return swDocumentTypes_e.swDocPART;
                case ".sldasm": return swDocumentTypes_e.swDocASSEMBLY;
                case ".slddrw": return swDocumentTypes_e.swDocDRAWING;
                default: return swDocumentTypes_e.swDocNONE;
            }
        }

        public static bool IsPart(string path) => TypeFromPath(path) == swDocumentTypes_e.swDocPART;
        public static bool IsAssembly(string path) => TypeFromPath(path) == swDocumentTypes_e.swDocASSEMBLY;
        public static bool IsDrawing(string path) => TypeFromPath(path) == swDocumentTypes_e.swDocDRAWING;
        public static bool IsSwFile(string path) => TypeFromPath(path) != swDocumentTypes_e.swDocNONE;

        /// <summary>Read-only on disk (e.g. not checked out of the vault).</summary>
        public static bool IsFileReadOnly(string path)
            => File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;

        /// <summary>Opened read-only in SOLIDWORKS.</summary>
        public static bool IsReadOnly(IModelDoc2 doc) => doc != null && doc.IsOpenedReadOnly();

        public static bool IsToolbox(IModelDoc2 doc)
            => doc != null && doc.Extension.ToolboxPartType != (int)swToolBoxPartType_e.swNotAToolboxPart;

        public static string ActiveConfigurationName(IModelDoc2 doc)
            => (doc?.GetActiveConfiguration() as IConfiguration)?.Name ?? "";

        public static string[] ConfigurationNames(IModelDoc2 doc)
            => ToObjects(doc?.GetConfigurationNames()).OfType<string>().ToArray();

        /// <summary>COM SAFEARRAY (object[], string[], int[] …) → object[]; null → empty.</summary>
        public static object[] ToObjects(object o)
        {
            if (o == null) return new object[0];
            if (o is object[] arr) return arr;
            if (o is Array a) return a.Cast<object>().ToArray();
            return new[] { o };
        }

        /// <summary>The drawing with the model's name beside it, or null.</summary>
        public static string SameNameDrawing(string modelPath)
        {
            if (string.IsNullOrEmpty(modelPath) || IsDrawing(modelPath)) return null;
            foreach (string ext in new[] { ".SLDDRW", ".slddrw" })      // case-sensitive file systems
                if (File.Exists(Path.ChangeExtension(modelPath, ext))) return Path.ChangeExtension(modelPath, ext);
            return null;
        }

        /// <summary>SOLIDWORKS files in a folder with one of the extensions; temporary "~$" files skipped.</summary>
        public static List<string> FilesInFolder(string folder, bool recursive, params string[] extensions)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return list;
            var exts = new HashSet<string>(extensions ?? new string[0], StringComparer.OrdinalIgnoreCase);
            foreach (string f in Directory.EnumerateFiles(folder, "*.*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                if (exts.Contains(Path.GetExtension(f)) && !Path.GetFileName(f).StartsWith("~$")) list.Add(f);
            return list;
        }

        /// <summary>Files a document references (nested = the whole tree), as SOLIDWORKS records them; they may be missing on disk.</summary>
        public static List<string> Dependencies(string path, bool nested)
        {
            object[] pairs = ToObjects(App.GetDocumentDependencies2(path, nested, true, false));
            var list = new List<string>();
            for (int i = 1; i < pairs.Length; i += 2)                 // name, path, name, path …
                if (pairs[i] is string p && p.Length > 0 && !list.Contains(p, StringComparer.OrdinalIgnoreCase)) list.Add(p);
            return list;
        }

        /// <summary>
        /// The open document, or opens it. <paramref name="silent"/> suppresses SOLIDWORKS' dialogs
        /// while opening; <paramref name="visible"/> false opens it without a window.
        /// Dispose closes the document only when it was opened here.
        /// </summary>
        public static OpenResult Open(string path, bool readOnly = false, bool silent = false, string config = "", bool visible = true)
        {
            var res = new OpenResult { Model = App.GetOpenDocumentByName(path) as IModelDoc2 };
            if (res.Model != null) return res;
            int options = 0, errors = 0, warnings = 0;
            if (silent) options |= (int)swOpenDocOptions_e.swOpenDocOptions_Silent;
            if (readOnly) options |= (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly;
            if (!visible) App.DocumentVisible(false, (int)TypeFromPath(path));
            try { res.Model = App.OpenDoc6(path, (int)TypeFromPath(path), options, config ?? "", ref errors, ref warnings); }
            finally { if (!visible) App.DocumentVisible(true, (int)TypeFromPath(path)); }
            res.Errors = errors;
            res.OpenedByUs = res.Model != null;
            return res;
        }

        internal sealed class OpenResult : IDisposable
        {
            public IModelDoc2 Model { get; set; }
            public int Errors { get; set; }
            public bool OpenedByUs { get; set; }

            public void Dispose()
            {
                if (!OpenedByUs || Model == null) return;
                try { App.CloseDoc(Model.GetPathName()); } catch { }
                OpenedByUs = false;
            }
        }

        public static bool Save(IModelDoc2 doc, out string error)
        {
            error = null;
            if (doc == null) { error = "No document"; return false; }
            int errors = 0, warnings = 0;
            bool ok = doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
            if (!ok || errors != 0) error = SwExport.DescribeErrors(errors);
            return ok && errors == 0;
        }

        /// <summary>SOLIDWORKS' main window (the add-in runs in its process), owner for dialogs.</summary>
        public static IntPtr MainWindowHandle() => Process.GetCurrentProcess().MainWindowHandle;
    }

    internal sealed class SwExportOptions
    {
        public int StepAp;                   ///< 203 / 214 / 242; 0 = leave the preference
        public int ParasolidVersion = -1;    ///< -1 = leave
        public int StlQuality;               ///< 0 = leave
        public int StlUnits = -1;
        public int DxfVersion = -1;
        public int ImageDpi;                 ///< 0 = leave
        public bool? StlBinary;
        public bool? StlSingleFile;
        public bool? IgesSingleFile;
        public bool? PdfEmbedFonts;
        public bool? PdfHighQuality;
        public bool? PdfInColor;
        public bool? EDrawingsOkayToMeasure;
    }

    internal sealed class SwExportResult
    {
        public bool Success;
        public readonly List<string> Files = new List<string>();
        public string Error;
        public string Warning;
        public int Errors;                   ///< swFileSaveError_e bits
        public int Warnings;                 ///< swFileSaveWarning_e bits

        public static SwExportResult Fail(string error) => new SwExportResult { Success = false, Error = error };
    }
}
