/*
 * Turns format names and extensions into SwExportFormat values, checks which formats suit which
 * document type, and writes documents through SaveAs as silent copies. Export, ExportPdf and
 * ExportSheets wrap each save in a PreferenceScope from ApplyPreferences. That scope changes
 * application-wide user preferences and undoes them on Dispose. Export may also switch the model's
 * configuration and switch it back in its finally block. ExportSheets loops over drawing sheets:
 * PDF goes through ExportPdf one sheet at a time, other formats through ActivateSheet and
 * SaveCopy. SaveCopy calls SaveAs and turns its error and warning bit masks into text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Sofa.Sw
{
    /// <summary>
    /// Publish / export engine. `Export` is the catch-all — format is inferred from the
    /// file extension so "Save As .pdf / .stl / .x_t / .dxf" all work; per-format options
    /// are applied from SOLIDWORKS user preferences for the duration of the export only
    /// and always restored in a finally-style scope.
    /// </summary>
    internal static class SwExport
    {
        /// <summary>
        /// Every preference read and write and every GetExportFileData call goes through this
        /// shared application object; if it is null, PreferenceScope skips all changes.
        /// </summary>
        public static ISldWorks App => SwDocs.App;

        /// <summary>
        /// Every enum value in declaration order, read once when the class is first used.
        /// </summary>
        public static readonly SwExportFormat[] All =
            (SwExportFormat[])Enum.GetValues(typeof(SwExportFormat));

        /// <summary>
        /// Exact enum names are tried first, ignoring case, and only then the lowercase alias
        /// table. Spaces and any leading dots are trimmed first, so " .tiff" becomes "tiff" and,
        /// unless an enum name matches it, maps to Tif.
        /// </summary>
        public static bool TryParse(string s, out SwExportFormat format)
        {
            // Only the blank-input return leaves this value. After a failed Enum.TryParse the out
            // value is that call's default, so callers must rely on the returned bool, not on
            // format.
            format = SwExportFormat.Pdf;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim().TrimStart('.');
            if (Enum.TryParse(s, true, out format)) return true;
            // Several spellings map to one format, so Extension cannot give back the exact text
            // that was parsed.
            switch (s.ToLowerInvariant())
            {
                case "stp": case "step": format = SwExportFormat.Step; return true;
                case "igs": case "iges": format = SwExportFormat.Iges; return true;
                case "x_t": format = SwExportFormat.ParasolidText; return true;
                case "x_b": format = SwExportFormat.ParasolidBinary; return true;
                case "3mf": format = SwExportFormat.ThreeMf; return true;
                case "3dpdf": format = SwExportFormat.Pdf3D; return true;
                // All four eDrawings spellings collapse to one format; Extension later picks
                // .edrw, .easm or .eprt from the document type.
                case "eprt": case "easm": case "edrw": case "edrawings":
                    format = SwExportFormat.EDrawings; return true;
                case "jpeg": format = SwExportFormat.Jpg; return true;
                case "tiff": format = SwExportFormat.Tif; return true;
            }
            return false;
        }

        /// <summary>File extension for a format. For EDrawings the doc type decides eDrawings/eAssembly/eDrawing.</summary>
        public static string Extension(SwExportFormat format, swDocumentTypes_e docType)
        {
            // Apart from PDF export data, the output type reaches SaveAs only through the
            // extension of the path in SaveCopy. Only EDrawings looks at docType, and any format
            // outside this switch gets ".dat".
            switch (format)
            {
                case SwExportFormat.Pdf:
                case SwExportFormat.Pdf3D: return ".pdf";
                case SwExportFormat.Dxf: return ".dxf";
                case SwExportFormat.Dwg: return ".dwg";
                case SwExportFormat.Step: return ".step";
                case SwExportFormat.Iges: return ".igs";
                case SwExportFormat.ParasolidText: return ".x_t";
                case SwExportFormat.ParasolidBinary: return ".x_b";
                case SwExportFormat.Stl: return ".stl";
                case SwExportFormat.ThreeMf: return ".3mf";
                case SwExportFormat.Jpg: return ".jpg";
                case SwExportFormat.Png: return ".png";
                case SwExportFormat.Tif: return ".tif";
                case SwExportFormat.EDrawings:
                    switch (docType)
                    {
                        case swDocumentTypes_e.swDocDRAWING: return ".edrw";
                        case swDocumentTypes_e.swDocASSEMBLY: return ".easm";
                        // Parts, and any other document type that reaches here, get the part
                        // extension.
                        default: return ".eprt";
                    }
                default: return ".dat";
            }
        }

        /// <summary>True if `format` can be produced from a document of this type.</summary>
        public static bool Supports(SwExportFormat format, swDocumentTypes_e docType)
        {
            // Drawings may produce the 2D sheet formats, parts and assemblies the geometry
            // formats, and all three the remaining ones. Any other document type makes both flags
            // false, so every format is refused.
            bool drawing = docType == swDocumentTypes_e.swDocDRAWING;
            bool model = docType == swDocumentTypes_e.swDocPART || docType == swDocumentTypes_e.swDocASSEMBLY;
            switch (format)
            {
                case SwExportFormat.Pdf:
                case SwExportFormat.Dxf:
                case SwExportFormat.Dwg: return drawing;
                case SwExportFormat.Step:
                case SwExportFormat.Iges:
                case SwExportFormat.ParasolidText:
                case SwExportFormat.ParasolidBinary:
                case SwExportFormat.Stl:
                case SwExportFormat.ThreeMf:
                case SwExportFormat.Pdf3D: return model;
                // Image formats, EDrawings and any format not named above are accepted for parts,
                // assemblies and drawings alike.
                default: return model || drawing;
            }
        }

        /// <summary>Formats that only make sense (or only work) per sheet.</summary>
        public static bool IsSheetFormat(SwExportFormat f)
            => f == SwExportFormat.Pdf || f == SwExportFormat.Dxf || f == SwExportFormat.Dwg
            || f == SwExportFormat.Jpg || f == SwExportFormat.Png || f == SwExportFormat.Tif;

        /// <summary>Needs the active modelview, i.e. a document window.</summary>
        public static bool NeedsVisibleWindow(SwExportFormat f)
            => f == SwExportFormat.Jpg || f == SwExportFormat.Png || f == SwExportFormat.Tif
            || f == SwExportFormat.Pdf3D
            || f == SwExportFormat.Pdf || f == SwExportFormat.Dxf || f == SwExportFormat.Dwg;

        // ---------- Export: entire document / chosen configuration ----------
        public static SwExportResult Export(IModelDoc2 model, string outPath, SwExportFormat format,
            SwExportOptions opt = null, string configuration = null)
        {
            // Checked first because GetType below would otherwise be called on a null reference.
            if (model == null) return SwExportResult.Fail("No document");
            // The document type drives the Supports check, the drawing-PDF shortcut and whether a
            // configuration switch is attempted.
            swDocumentTypes_e docType = (swDocumentTypes_e)model.GetType();
            // Refused combinations return before any configuration or preference is changed, so
            // nothing needs restoring.
            if (!Supports(format, docType))
                return SwExportResult.Fail($"Format {format} is not supported for {docType}");

            // Drawing + PDF → export every sheet (the one call that does that is ExportPdf).
            if (format == SwExportFormat.Pdf && docType == swDocumentTypes_e.swDocDRAWING)
                return ExportPdf(model, outPath, null, opt);

            // Stays null unless this call actually switched configurations; the finally block
            // switches back only when it holds a name.
            string oldConfig = null;
            try
            {
                // Drawings skip the switch, and a null or empty name exports whatever
                // configuration is active.
                if (!string.IsNullOrEmpty(configuration) && docType != swDocumentTypes_e.swDocDRAWING)
                {
                    string active = SwDocs.ActiveConfigurationName(model);
                    // The comparison is ordinal, so a name that differs only in letter case still
                    // triggers ShowConfiguration2.
                    if (!string.Equals(active, configuration, StringComparison.Ordinal))
                    {
                        // On failure oldConfig is still null, so the finally block leaves the
                        // configuration alone.
                        if (!model.ShowConfiguration2(configuration))      // non-obvious: COM, returns success/fail
                            return SwExportResult.Fail("Configuration not found: " + configuration);
                        oldConfig = active;
                    }
                }

                // The scope is disposed when this block exits, so preferences are restored before
                // the finally block switches the configuration back. The SaveCopy result is
                // already computed by then.
                using (ApplyPreferences(format, opt, docType))
                {
                    object exportData = null;
                    // Only PDF-type output gets an export-data object; every other format passes
                    // null to SaveAs and relies on the preferences set by ApplyPreferences.
                    if (format == SwExportFormat.Pdf || format == SwExportFormat.Pdf3D)
                    {
                        // The cast yields null when the application returns no PDF data object;
                        // SaveAs then gets null export data.
                        IExportPdfData pdf = App.GetExportFileData(
                            (int)swExportDataFileType_e.swExportPdfData) as IExportPdfData;
                        if (pdf != null)
                        {
                            // One data object serves both PDF kinds; this flag alone separates a
                            // 3D PDF from a flat one.
                            pdf.ExportAs3D = format == SwExportFormat.Pdf3D;
                            // A throwing setter is ignored so it cannot abort the export;
                            // swPDFViewOnSave is also switched off in ApplyPreferences.
                            try { pdf.ViewPdfAfterSaving = false; } catch { }
                            exportData = pdf;
                        }
                    }
                    // The return happens inside both the using and the try, so the preference
                    // scope and the configuration restore still run.
                    return SaveCopy(model, outPath, exportData);
                }
            }
            catch (Exception ex) { return SwExportResult.Fail(ex.GetBaseException().Message); }
            finally
            {
                // Errors while switching back are swallowed so they cannot replace the export
                // result.
                if (oldConfig != null) { try { model.ShowConfiguration2(oldConfig); } catch { } }
            }
        }

        /// <summary>Drawing → PDF for a chosen set of sheets (null/empty = all).</summary>
        public static SwExportResult ExportPdf(IModelDoc2 drawing, string outPath,
            IEnumerable<string> sheets, SwExportOptions opt = null)
        {
            // A null document fails before any preference is touched.
            if (drawing == null) return SwExportResult.Fail("No document");
            try
            {
                // Read inside the try so a COM failure becomes a Fail result. A non-drawing still
                // reaches SaveCopy with the PDF data object, but with no sheet selection.
                swDocumentTypes_e docType = (swDocumentTypes_e)drawing.GetType();
                // PDF preferences stay applied until SaveCopy returns.
                using (ApplyPreferences(SwExportFormat.Pdf, opt, docType))
                {
                    // Fetched from the application on each call and configured below before it is
                    // passed to SaveAs.
                    IExportPdfData pdf = App.GetExportFileData(
                        (int)swExportDataFileType_e.swExportPdfData) as IExportPdfData;
                    // Sheet selection applies only to drawings and only when the data object
                    // exists.
                    if (pdf != null && docType == swDocumentTypes_e.swDocDRAWING)
                    {
                        // A null sequence and empty names are dropped, so {"A", "", null} becomes
                        // {"A"}; if nothing survives, every sheet is exported.
                        string[] only = (sheets ?? Enumerable.Empty<string>())
                            .Where(s => !string.IsNullOrEmpty(s)).ToArray() ?? new string[0];
                        // The all-sheets case passes null as the sheet list; the specified-sheets
                        // case passes the filtered names.
                        if (only.Length == 0) pdf.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportAllSheets, null);
                        else pdf.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportSpecifiedSheets, only);
                        try { pdf.ViewPdfAfterSaving = false; } catch { }
                    }
                    // pdf may be null here; SaveCopy then saves with no export data.
                    return SaveCopy(drawing, outPath, pdf);
                }
            }
            catch (Exception ex) { return SwExportResult.Fail(ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Drawing → one file per sheet. `pathForSheet(sheetName, index)` supplies the
        /// destination; for PDF the same options apply and each sheet is exported alone.
        /// The previously active sheet is restored afterwards.
        /// </summary>
        public static SwExportResult ExportSheets(IModelDoc2 drawing, SwExportFormat format,
            Func<string, int, string> pathForSheet, SwExportOptions opt = null)
        {
            // Starts as a success and is downgraded only when some sheet records an error; Files
            // and Warning build up across sheets.
            SwExportResult agg = new SwExportResult { Success = true };
            // The IDrawingDoc cast is the drawing check, and it runs before the format check.
            IDrawingDoc dd = drawing as IDrawingDoc;
            if (dd == null) return SwExportResult.Fail("Not a drawing");
            // Only the sheet formats are allowed, since each pass writes one sheet.
            if (!IsSheetFormat(format)) return SwExportResult.Fail($"Format {format} cannot be exported per sheet");

            // An empty array, from a failed read or a drawing without sheets, makes the loop do
            // nothing and returns a success with no files.
            string[] sheets = SheetNames(drawing);
            // Captured before any ActivateSheet so the user's sheet can be put back; if it cannot
            // be read, no restore happens.
            string restore = null;
            try
            {
                restore = (dd.GetCurrentSheet() as ISheet)?.GetName();
            }
            catch { }
            // Per-sheet messages, each prefixed by the sheet name and joined at the end.
            var errors = new List<string>();
            // An exception from the callback or from ActivateSheet ends the loop; the remaining
            // sheets are neither written nor reported one by one.
            try
            {
                for (int i = 0; i < sheets.Length; i++)
                {
                    // The callback gets the sheet name and a 1-based index; a null callback yields
                    // a null path.
                    string path = pathForSheet?.Invoke(sheets[i], i + 1);
                    // A null or empty path skips that sheet without adding a file or an error.
                    if (string.IsNullOrEmpty(path)) continue;
                    SwExportResult r;
                    // PDF picks its sheet through the export data, so the active sheet is not
                    // changed for it.
                    if (format == SwExportFormat.Pdf)
                        r = ExportPdf(drawing, path, new[] { sheets[i] }, opt);
                    else
                    {
                        dd.ActivateSheet(sheets[i]);           // image formats follow the active sheet
                        // Uses a default option block when none was given.
                        SwExportOptions o = opt ?? new SwExportOptions();
                        // singleSheet selects the single-sheet value of the DXF multi-sheet
                        // option; preferences are applied and restored once per sheet.
                        using (ApplyPreferences(format, o, swDocumentTypes_e.swDocDRAWING, singleSheet: true))
                            r = SaveCopy(drawing, path, null);
                    }
                    // A failed sheet does not stop the loop; later sheets are still written.
                    if (r.Success) agg.Files.AddRange(r.Files);
                    else errors.Add(sheets[i] + ": " + r.Error);
                    // Warnings are appended as "Name: text" joined by "; ", even for a sheet that
                    // failed.
                    if (r.Warning != null) agg.Warning = (agg.Warning == null ? "" : agg.Warning + "; ") + sheets[i] + ": " + r.Warning;
                }
            }
            catch (Exception ex) { errors.Add(ex.GetBaseException().Message); }
            finally { if (restore != null) { try { dd.ActivateSheet(restore); } catch { } } }
            // Any sheet error makes the whole result fail, yet Files still lists the sheets that
            // were written. With three sheets and the second failing, Success is false, two files
            // are listed and Error starts with that sheet's name.
            if (errors.Count > 0) { agg.Success = false; agg.Error = string.Join("; ", errors); }
            return agg;
        }

        /// <summary>
        /// Returns an empty array for a null document, a non-drawing or any COM failure.
        /// </summary>
        public static string[] SheetNames(IModelDoc2 drawing)
        {
            try
            {
                IDrawingDoc dd = drawing as IDrawingDoc;
                // GetSheetNames is expected as an object array; any other shape gives an empty
                // array.
                return (dd?.GetSheetNames() as object[])?.Cast<string>().ToArray() ?? new string[0];
            }
            catch { return new string[0]; }
        }

        // ---------- Save-copy core ----------
        static SwExportResult SaveCopy(IModelDoc2 model, string outPath, object exportData)
        {
            var res = new SwExportResult();
            // Blank paths are rejected before any folder is created or SaveAs is called.
            if (string.IsNullOrWhiteSpace(outPath)) return SwExportResult.Fail("Empty output path");
            string dir = Path.GetDirectoryName(outPath);
            // Missing folders are created; a bare file name has an empty directory part, so no
            // folder is created for it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            int errors = 0, warnings = 0;
            // The Copy option writes a copy without making outPath the document's own path, and
            // Silent suppresses prompts. From the callers here, exportData is null except for PDF
            // data objects.
            bool ok = model.Extension.SaveAs(outPath,
                (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy),
                exportData,
                ref errors, ref warnings);
            res.Errors = errors; res.Warnings = warnings;
            // Three conditions must all hold: SaveAs returned true, no error bits are set, and the
            // file exists. A true return with zero errors but no file still fails.
            res.Success = ok && errors == 0 && File.Exists(outPath);
            // Only a successful save lists the path. Otherwise the message uses decoded error bits
            // first, then "Output file was not created" if SaveAs claimed success, else "SaveAs
            // failed".
            if (res.Success) res.Files.Add(outPath);
            else res.Error = errors != 0 ? DescribeErrors(errors)
                            : ok ? "Output file was not created" : "SaveAs failed";
            // Warnings are reported whether or not the save succeeded.
            if (warnings != 0) res.Warning = DescribeWarnings(warnings);
            return res;
        }

        /// <summary>
        /// Names every swFileSaveError_e member whose bits are all set in errs; members with value
        /// zero never match.
        /// </summary>
        public static string DescribeErrors(int errs)
        {
            var parts = Enum.GetValues(typeof(swFileSaveError_e)).Cast<swFileSaveError_e>()
                .Where(e => (errs & (int)e) != 0).Select(e => e.ToString()).ToList();
            // A mask equal to two members OR'd together reads "Save error N (First, Second)"; with
            // no match only "Save error N" remains.
            return "Save error " + errs + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
        }

        /// <summary>
        /// Decodes warning masks the same way against swFileSaveWarning_e.
        /// </summary>
        public static string DescribeWarnings(int warns)
        {
            var parts = Enum.GetValues(typeof(swFileSaveWarning_e)).Cast<swFileSaveWarning_e>()
                .Where(e => (warns & (int)e) != 0).Select(e => e.ToString()).ToList();
            return "Save warning " + warns + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
        }

        // ---------- Per-export preferences ----------
        /// <summary>
        /// Apply the option block as user preferences for the duration of an export and
        /// restore the previous values afterwards (even on failure). Note these prefs are
        /// application-wide, so we touch only what was requested.
        /// </summary>
        public static PreferenceScope ApplyPreferences(SwExportFormat format, SwExportOptions opt,
            swDocumentTypes_e docType, bool singleSheet = false)
        {
            // The scope exists before any change, so if a later setting throws, the changes
            // already made stay recorded and are undone on Dispose.
            var scope = new PreferenceScope(App);
            // A null option block applies only the settings forced for the format.
            opt = opt ?? new SwExportOptions();
            try
            {
                switch (format)
                {
                    case SwExportFormat.Pdf:
                    case SwExportFormat.Pdf3D:
                        // Viewing the PDF after saving is switched off for every PDF export; the
                        // three optional flags change only when the caller set them.
                        scope.Toggle(swUserPreferenceToggle_e.swPDFViewOnSave, false);
                        if (opt.PdfEmbedFonts.HasValue) scope.Toggle(swUserPreferenceToggle_e.swPDFExportEmbedFonts, opt.PdfEmbedFonts.Value);
                        if (opt.PdfHighQuality.HasValue) scope.Toggle(swUserPreferenceToggle_e.swPDFExportHighQuality, opt.PdfHighQuality.Value);
                        if (opt.PdfInColor.HasValue) scope.Toggle(swUserPreferenceToggle_e.swPDFExportInColor, opt.PdfInColor.Value);
                        break;
                    case SwExportFormat.Dxf:
                    case SwExportFormat.Dwg:
                        // Set only for drawings: 0 when a single sheet is being written, 2
                        // otherwise.
                        if (docType == swDocumentTypes_e.swDocDRAWING)
                            scope.Integer(swUserPreferenceIntegerValue_e.swDxfMultiSheetOption,
                                singleSheet ? 0 : 2);
                        // A negative version leaves the user's setting as it is.
                        if (opt.DxfVersion >= 0) scope.Integer(swUserPreferenceIntegerValue_e.swDxfVersion, opt.DxfVersion);
                        // Forced on for every DXF and DWG export.
                        scope.Toggle(swUserPreferenceToggle_e.swDXFDontShowMap, true);
                        break;
                    case SwExportFormat.Step:
                        // Only a positive AP number is applied.
                        if (opt.StepAp > 0) scope.Integer(swUserPreferenceIntegerValue_e.swStepAP, opt.StepAp);
                        break;
                    case SwExportFormat.Iges:
                        // Left untouched unless the caller gave a value.
                        if (opt.IgesSingleFile.HasValue) scope.Toggle(swUserPreferenceToggle_e.swIGESComponentsIntoOneFile, opt.IgesSingleFile.Value);
                        break;
                    case SwExportFormat.ParasolidText:
                    case SwExportFormat.ParasolidBinary:
                        // A negative version leaves the user's setting as it is.
                        if (opt.ParasolidVersion >= 0) scope.Integer(swUserPreferenceIntegerValue_e.swParasolidOutputVersion, opt.ParasolidVersion);
                        break;
                    case SwExportFormat.Stl:
                        // The info and preview toggles are forced off. The other STL settings
                        // change only for a set flag, a positive quality or a non-negative unit
                        // code.
                        scope.Toggle(swUserPreferenceToggle_e.swSTLShowInfoOnSave, false);
                        scope.Toggle(swUserPreferenceToggle_e.swSTLPreview, false);
                        if (opt.StlBinary.HasValue) scope.Toggle(swUserPreferenceToggle_e.swSTLBinaryFormat, opt.StlBinary.Value);
                        if (opt.StlQuality > 0) scope.Integer(swUserPreferenceIntegerValue_e.swSTLQuality, opt.StlQuality);
                        if (opt.StlUnits >= 0) scope.Integer(swUserPreferenceIntegerValue_e.swExportStlUnits, opt.StlUnits);
                        if (opt.StlSingleFile.HasValue) scope.Toggle(swUserPreferenceToggle_e.swSTLComponentsIntoOneFile, opt.StlSingleFile.Value);
                        break;
                    case SwExportFormat.ThreeMf:
                        // Only this toggle is forced off; no caller option applies to 3MF here.
                        scope.Toggle(swUserPreferenceToggle_e.sw3MFShowInfoOnSave, false);
                        break;
                    case SwExportFormat.Jpg:
                    case SwExportFormat.Png:
                    case SwExportFormat.Tif:
                        // Without a positive DPI both settings stay as they are; with one, the
                        // capture setting is set to 1 before the DPI is written.
                        if (opt.ImageDpi > 0)
                        {
                            scope.Integer(swUserPreferenceIntegerValue_e.swTiffScreenOrPrintCapture, 1);
                            scope.Integer(swUserPreferenceIntegerValue_e.swTiffPrintDPI, opt.ImageDpi);
                        }
                        break;
                    // For eDrawings only the measuring permission is applied.
                    case SwExportFormat.EDrawings:
                        if (opt.EDrawingsOkayToMeasure.HasValue)
                            scope.Toggle(swUserPreferenceToggle_e.swEDrawingsOkayToMeasure, opt.EDrawingsOkayToMeasure.Value);
                        break;
                }
            }
            catch { /* preference support differs across versions — never block an export */ }
            // The caller must dispose the returned scope, normally with using, to restore
            // preferences; formats with no case here get an empty scope.
            return scope;
        }

        /// <summary>
        /// Records one undo action for each preference it actually changes and replays them in
        /// reverse on Dispose.
        /// </summary>
        internal sealed class PreferenceScope : IDisposable
        {
            readonly ISldWorks _app;
            /// <summary>
            /// Undo actions, in the order the changes were made.
            /// </summary>
            readonly List<Action> _restore = new List<Action>();
            public PreferenceScope(ISldWorks app) { _app = app; }

            /// <summary>
            /// Writes a toggle and remembers its earlier value; an equal value records nothing, so
            /// Dispose never writes a preference this scope left unchanged.
            /// </summary>
            public void Toggle(swUserPreferenceToggle_e pref, bool value)
            {
                // With no application object nothing is read, written or recorded.
                if (_app == null) return;
                bool old = _app.GetUserPreferenceToggle((int)pref);
                if (old == value) return;
                _app.SetUserPreferenceToggle((int)pref, value);
                // The lambda captures the value read before the write.
                _restore.Add(() => _app.SetUserPreferenceToggle((int)pref, old));
            }
            /// <summary>
            /// Same pattern as Toggle, for integer preferences.
            /// </summary>
            public void Integer(swUserPreferenceIntegerValue_e pref, int value)
            {
                if (_app == null) return;
                int old = _app.GetUserPreferenceIntegerValue((int)pref);
                if (old == value) return;
                _app.SetUserPreferenceIntegerValue((int)pref, value);
                _restore.Add(() => _app.SetUserPreferenceIntegerValue((int)pref, old));
            }
            public void Dispose()
            {
                // Reverse order matters when one preference changes twice: 5→7 then 7→9 is undone
                // as 9→7 then 7→5, ending at the original 5. A failing undo is skipped so the rest
                // still run.
                for (int i = _restore.Count - 1; i >= 0; i--) { try { _restore[i](); } catch { } }
                // Clearing makes a second Dispose do nothing.
                _restore.Clear();
            }
        }
    }
}
