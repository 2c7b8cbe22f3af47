using System;
using System.Collections.Generic;

namespace NorroBex.Modules.BomCraft
{
    // =================================================================
    // OPÇÕES e PLANO do BOM Level / Qty
    // =================================================================
    public sealed class BcLevelOptions
    {
        // numeração
        public bool WriteLevel { get; set; } = true;
        public string LevelProperty { get; set; } = "Part Number";
        public string Separator { get; set; } = "-";     // entre níveis
        public int Pad { get; set; } = 2;                // 00.12.01
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string Scope { get; set; } = "File";      // File | Config

        // quantidade
        public bool WriteQty { get; set; } = true;
        public string QtyProperty { get; set; } = "Total Qty";
        public bool IncludeParts { get; set; } = true;
        public bool IncludeAssemblies { get; set; } = true;
        public bool SkipVirtual { get; set; }

        /// <summary>What to do when the SAME part/config shows up in several places
        /// with different levels.</summary>
        public string DuplicateMode { get; set; } = "First";   // First | Join | Skip
        public string JoinSeparator { get; set; } = ", ";

        /// <summary>What to write on the root assembly itself.</summary>
        public string TopMode { get; set; } = "Skip";          // Skip | Fixed
        public string TopValue { get; set; } = "0";

        public bool RespectBomChildDisplay { get; set; }
        public bool SkipToolbox { get; set; } = true;          // peça de Toolbox não leva numeração
        public double Multiplier { get; set; } = 1;
        public bool ReopenBomManager { get; set; } = true;

        /// <summary>
        /// MemberwiseClone copies field by field. Every member here is a value type or an immutable
        /// string, so the copy can be changed without touching the original.
        /// </summary>
        public BcLevelOptions Clone() => (BcLevelOptions)MemberwiseClone();
    }

    /// <summary>Uma ocorrência de um item, do jeito que o engine precisa.</summary>
    public sealed class LevelEntry
    {
        public string Path = "";
        public string Config = "";
        /// <summary>
        /// Starts as an empty array rather than null, so callers can read Length without a null
        /// check.
        /// </summary>
        public int[] LevelPath = Array.Empty<int>();
        public bool IsAssembly;
        public bool IsToolbox;
        public bool IsVirtual;
        public double TotalQty;

        /// <summary>
        /// Comparison key is trimmed and lower-cased with the invariant culture, so paths that
        /// differ only in case or outer spaces match. A null Path gives an empty key.
        /// </summary>
        public string FileKey => (Path ?? "").Trim().ToLowerInvariant();
    }

    /// <summary>O que será gravado em uma ocorrência.</summary>
    public sealed class LevelAssignment
    {
        public string Path;
        public string Config;
        public string ConfigInfo;
        public bool IsAssembly;
        public bool IsVirtual;
        public bool IsTop;

        public string Level;                    // null = não gravar níveis aqui
        public string Qty;                      // null = não gravar qtd aqui
        public int Occurrences;                 // em quantas faces aparece
        public List<string> AllLevels = new List<string>();   // níveis de todas as ocorrências
        public string Note;
    }
}
