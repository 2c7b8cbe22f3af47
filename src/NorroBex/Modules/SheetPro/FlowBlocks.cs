using System;
using System.Collections.Generic;
using System.IO;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using NorroBex.Host;

namespace NorroBex.Modules.SheetPro
{
    // ═══════════════════════ Opcje bloków SheetPro ═══════════════════════
    // Każdy blok ma własną klasę opcji z publicznymi właściwościami i wartościami domyślnymi.

    /// <summary>Eksport DXF: podfolder + wzorzec nazwy + wzorce folderów + format.</summary>
    public sealed class SpDxfBlockOptions
    {
        public string Subfolder { get; set; } = "DXF";
        public bool AppendSuffix { get; set; }
        public string Format { get; set; } = "";
        /// <summary>true → nazewnictwo wg ustawień modułu;
        /// false → własne pola FileNameTemplate/FolderTemplate.</summary>
        public bool UseSettingsNames { get; set; } = true;
        public string FileNameTemplate { get; set; } = "{FileName}{ConfigSuffix}{BodySuffix}";
        public string FolderTemplate { get; set; } = "{Thickness}mm";
        public bool WriteReport { get; set; } = true;
    }

    /// <summary>Raport: podfolder, nazwa pliku, miniatury.</summary>
    public sealed class SpReportBlockOptions
    {
        public string Subfolder { get; set; } = "";
        public string FileName { get; set; } = "";
        public bool Thumbnails { get; set; } = true;
    }

    /// <summary>Plan cięcia: folder, nazwa, optymalizacja, plik planu.</summary>
    public sealed class SpCutListBlockOptions
    {
        public string Subfolder { get; set; } = "";
        public string FileName { get; set; } = "";
        public bool Optimize { get; set; } = true;
        public string PlanFileName { get; set; } = "";
    }

    /// <summary>Gabaryt: źródło (domyślnie Body); WriteProps/InsertFeature.</summary>
    public sealed class SpBBoxBlockOptions
    {
        public bool WriteProps { get; set; } = true;
        public bool InsertFeature { get; set; }
        public string Source { get; set; } = "Body";
    }

    /// <summary>Nesting: podfolder wyjściowy i podfolder źródłowy DXF.</summary>
    public sealed class SpNestBlockOptions
    {
        public string Subfolder { get; set; } = "Nesting";
        public string SourceSubfolder { get; set; } = "DXF";
    }

    // ═══════════════════════ Bazowa klasa bloków ═══════════════════════

    /// <summary>Wspólna baza bloków SheetPro — produkt, klucz opisu, opcje,
    /// dostęp do ctx (model, folder wyjściowy, zakres) i ustawień modułu.</summary>
    internal abstract class SpBlockBase<TOpt> : IFlowBlock where TOpt : class, new()
    {
        public string ProductCode { get { return "SHEETPRO"; } }
        public abstract string Id { get; }
        public abstract string TitleKey { get; }
        public virtual string Feature { get { return null; } }
        /// <summary>
        /// Description resource keys follow the title key with "Desc" appended, so a block titled
        /// "SP.Dxf" looks up "SP.DxfDesc".
        /// </summary>
        public string DescriptionKey { get { return TitleKey + "Desc"; } }
        public Type OptionsType { get { return typeof(TOpt); } }
        public object CreateDefaultOptions() { return new TOpt(); }

        /// <summary>Dialog własnych opcji bloku.</summary>
        public bool EditOptions(object options) { return Edit((options as TOpt) ?? new TOpt()); }
        public void Run(FlowContext ctx, object options)
        { Run(ctx, (options as TOpt) ?? new TOpt(), SpSettings.Load()); }

        protected abstract bool Edit(TOpt o);
        protected abstract void Run(FlowContext ctx, TOpt o, SpSettings s);

        /// <summary>Folder wyjściowy bloku: ctx.OutputFolder albo domyślny folder modelu
        /// + podfolder; tworzony, gdy nie istnieje.</summary>
        protected static string Folder(FlowContext ctx, string sub)
        {
            // A blank or whitespace-only OutputFolder counts as unset and falls back to the
            // model's default folder.
            string outf = !string.IsNullOrWhiteSpace(ctx.OutputFolder)
                ? ctx.OutputFolder
                : SpUi.DefaultFolder(ctx.Model);
            // The subfolder is trimmed. A blank subfolder writes straight into the output folder.
            string folder = string.IsNullOrWhiteSpace(sub) ? outf : Path.Combine(outf, sub.Trim());
            // CreateDirectory does nothing when the folder already exists, so calling Folder
            // repeatedly is harmless.
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Zakres bloku: skan modelu, ×Multiplier (domyślnie 1).</summary>
        protected static List<SpTarget> Targets(FlowContext ctx, SpSettings s)
        {
            // Fails before scanning, with a localized message, when the flow has no model.
            if (ctx.Model == null) throw new InvalidOperationException(L.T("Sw.NeedModel"));
            // A zero or negative multiplier is treated as 1, so quantities are never zeroed or
            // negated.
            return SpScan.FromModel(ctx.Model, s, ctx.Multiplier <= 0 ? 1 : ctx.Multiplier,
                                    false, ctx.Tree);
        }

        /// <summary>Nazwa modelu (bez rozszerzenia) — fallback dla nazw wyjściowych.</summary>
        protected static string ModelName(FlowContext ctx)
        {
            // With no model, or a model with no path yet, the name is empty and "SheetPro" is
            // used.
            string n = Path.GetFileNameWithoutExtension(ctx.Model?.GetPathName() ?? "");
            return string.IsNullOrEmpty(n) ? "SheetPro" : n;
        }

        /// <summary>Nazwa pliku Excel: własna z dialogu albo domyślna.</summary>
        protected static string FileOr(string name, string def)
        { return !string.IsNullOrWhiteSpace(name) ? (name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? name : name + ".xlsx") : def; }
    }
}
