/*
 * Writes a plain-text note for the active model. The Text template is rendered through a token
 * resolver, optionally followed by the list of produced files and the list of referenced files.
 * The same resolver also renders the file name. The note is saved as UTF-8 with a byte-order mark
 * into the output folder, or the model's folder when there is none, and is added to ProducedFiles
 * so later blocks can pick it up.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Sw;
using NorroBex.Host;
using NorroBex.Modules.BomCraft;

// PfNoteBlock — a plain-text note next to the output: a token template,
// optionally followed by the produced files and the components.

namespace NorroBex.Modules.PackFlow
{
    public sealed class PfNoteOptions
    {
        /// <summary>
        /// Tokens are resolved here too, and ".txt" is appended when the rendered name has no
        /// extension.
        /// </summary>
        public string FileName { get; set; } = "{FileName}_Info.txt";
        /// <summary>multi-line template
        /// (tokens: {FileName} {Folder} {Path} {Config} {Multiplier} {Flow}
        /// {OutputFolder} {ProducedCount} {ComponentCount} {Prop:Name})</summary>
        public string Text { get; set; } = "";
        public bool IncludeProduced { get; set; } = true;
        public bool IncludeComponents { get; set; }
    }

    sealed class PfNoteBlock : IFlowBlock
    {
        public string Id { get { return "packflow.note"; } }
        public string ProductCode { get { return "PACKFLOW"; } }
        public string Feature { get { return null; } }
        public string TitleKey { get { return "PF.Block.Note"; } }
        public string DescriptionKey { get { return "PF.Block.NoteDesc"; } }
        public Type OptionsType { get { return typeof(PfNoteOptions); } }

        /// <summary>
        /// New notes start with the localized default text.
        /// </summary>
        public object CreateDefaultOptions()
        {
            return new PfNoteOptions { Text = L.T("PF.Note.DefaultText") };
        }

        public bool EditOptions(object options)
        {
            var o = (PfNoteOptions)options;
            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 640, new FormField[]
            {
                new FormField { Key = "name", Label = L.T("BC.Block.FileName"), Value = o.FileName },
                new FormField { Key = "text", Label = L.T("PF.Note.Text"), Kind = FieldKind.Memo, Value = string.IsNullOrEmpty(o.Text) ? L.T("PF.Note.DefaultText") : o.Text, Hint = L.T("PF.Note.Tokens") },
                new FormField { Key = "prod", Label = L.T("PF.Note.IncludeProduced"), Kind = FieldKind.Check, Checked = o.IncludeProduced },
                new FormField { Key = "comp", Label = L.T("PF.Note.IncludeComponents"), Kind = FieldKind.Check, Checked = o.IncludeComponents },
            });
            if (d == null) return false;
            o.FileName = d["name"];
            o.Text = d["text"];
            o.IncludeProduced = d.Checked("prod");
            o.IncludeComponents = d.Checked("comp");
            return true;
        }

        public void Run(FlowContext ctx, object options)
        {
            var o = (PfNoteOptions)options ?? new PfNoteOptions();
            if (ctx.Model == null) throw new InvalidOperationException(L.T("Sw.NoActiveDoc"));
            string path = ctx.Model.GetPathName();
            string cfg = SwDocs.ActiveConfigurationName(ctx.Model);
            // Every AllFiles entry after the first; these feed {ComponentCount} and the optional
            // list of components.
            var components = ctx.AllFiles().Skip(1).ToList();

            // Resolver for the body and the file name; unknown tokens, and {Prop} without an
            // argument, return null.
            Func<string, string, string> token = (n, arg) =>
            {
                switch (n.ToLowerInvariant())
                {
                    case "filename":        return Path.GetFileNameWithoutExtension(path);
                    case "path":            return path;
                    case "folder":          return Path.GetDirectoryName(path);
                    case "config":          return cfg;
                    case "multiplier":      return BomLogic.FormatQty(ctx.Multiplier);
                    case "outputfolder":    return ctx.OutputFolder;
                    case "producedcount":   return ctx.ProducedFiles.Count.ToString();
                    case "componentcount":  return components.Count.ToString();
                    // Empty when the context holds no flow name.
                    case "flow":            return ctx.Get<string>("flow.name") ?? "";
                    case "prop":            return arg == null ? null : BcBomEngine.ReadProp(ctx.Model, cfg, arg, "ConfigThenFile");
                }
                return null;
            };

            var sb = new StringBuilder();
            // CRLF is first reduced to LF so that existing CRLF pairs are not doubled when every
            // LF is turned into CRLF.
            sb.Append(TokenTemplate.Render(
                string.IsNullOrEmpty(o.Text) ? L.T("PF.Note.DefaultText") : o.Text, token).Replace("\r\n", "\n").Replace("\n", "\r\n"));
            // Each section header is written only when its list has entries.
            if (o.IncludeProduced && ctx.ProducedFiles.Count > 0)
            {
                sb.Append("\r\n\r\n").Append(L.T("PF.Note.ProducedHeader")).Append("\r\n");
                foreach (var f in ctx.ProducedFiles) sb.Append("  ").Append(MakeRelative(ctx.OutputFolder, f)).Append("\r\n");
            }
            if (o.IncludeComponents && components.Count > 0)
            {
                sb.Append("\r\n").Append(L.T("PF.Note.ComponentsHeader")).Append("\r\n");
                foreach (var c in components) sb.Append("  ").Append(Path.GetFileName(c)).Append("\r\n");
            }
            // Falls back to "{FileName}_Info.txt" when the option is blank, then makes the
            // rendered name file-name safe.
            string file = TokenTemplate.SafeFileName(TokenTemplate.Render(string.IsNullOrWhiteSpace(o.FileName) ? "{FileName}_Info.txt" : o.FileName, token));
            if (string.IsNullOrWhiteSpace(Path.GetExtension(file))) file += ".txt";
            string dir = string.IsNullOrWhiteSpace(ctx.OutputFolder) ? Path.GetDirectoryName(path) : ctx.OutputFolder;
            Directory.CreateDirectory(dir);
            string full = Path.Combine(dir, file);
            File.WriteAllText(full, sb.ToString(), new UTF8Encoding(true));
            // Registering the note lets later blocks in the flow see it as a produced file.
            ctx.ProducedFiles.Add(full);
            ctx.Job.Ok(full, L.T("PF.Note.Written"));
        }

        /// <summary>
        /// Example: root "C:\Out" and file "C:\Out\PDF\A.pdf" give "PDF\A.pdf". A file outside the
        /// root stays as its full path, and an empty root returns the file unchanged.
        /// </summary>
        static string MakeRelative(string root, string file)
        {
            if (string.IsNullOrEmpty(root)) return file;
            string r = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            string f = Path.GetFullPath(file);
            return f.StartsWith(r, StringComparison.OrdinalIgnoreCase) ? f.Substring(r.Length) : f;
        }
    }
}
