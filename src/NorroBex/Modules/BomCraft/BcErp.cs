/*
 * Data types for ERP export: an ErpColumn pairs a header with a value template, an ErpTemplate
 * holds the file format, layout and column settings, and an ErpRow carries one exported row's
 * values plus the lookups that read properties of the component, its parent and the top assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroBex.Modules.BomCraft
{
    // One column of an ERP export: its header and the value template.
    public sealed class ErpColumn
    {
        public string Header { get; set; } = "";
        public string Value { get; set; } = "";
    }

    // An ERP export template: format, layout and columns of the written file.
    public sealed class ErpTemplate
    {
        public bool SkipToolbox { get; set; }
        public bool SkipVirtual { get; set; }
        public bool RespectBomChildDisplay { get; set; }
        public bool IncludeTop { get; set; }

        /// <summary>
        /// Maps Format to a file extension by exact, case-sensitive match: "Xlsx" gives .xlsx,
        /// "Xml" gives .xml, and any other value, including "Csv", gives .csv.
        /// </summary>
        public string Extension =>
            Format == "Xlsx" ? ".xlsx"
            : Format == "Xml" ? ".xml"
            : ".csv";

        public ErpTemplate Clone()
        {
            // MemberwiseClone copies the scalar settings; both lists are rebuilt below so editing
            // the copy's header lines or columns leaves the original untouched, and a null list
            // becomes empty.
            var copy = (ErpTemplate)MemberwiseClone();
            copy.HeaderLines = new List<string>(HeaderLines ?? new List<string>());
            copy.Columns = (Columns ?? new List<ErpColumn>())
                .Select(c => new ErpColumn { Header = c.Header, Value = c.Value }).ToList();
            return copy;
        }

        public string Name { get; set; } = "";
        public string Format { get; set; } = "Csv";
        public string Structure { get; set; } = "Flat";
        public string Delimiter { get; set; } = ";";
        public string Encoding { get; set; } = "utf-8-bom";
        public string Quote { get; set; } = "Auto";
        public bool ColumnHeaders { get; set; } = true;
        public List<string> HeaderLines { get; set; } = new List<string>();
        public List<ErpColumn> Columns { get; set; } = new List<ErpColumn>();
        public string DecimalSeparator { get; set; } = ",";
        public int Decimals { get; set; } = 3;
        public string FileName { get; set; } = "{FileName}_ERP_{Date:yyyyMMdd}";
        public string XmlRoot { get; set; } = "BOM";
        public string XmlItem { get; set; } = "Item";
    }

    // One exported row: text fields, numeric fields and property lookups on
    // the component, its parent and the top assembly.
    public sealed class ErpRow
    {
        /// <summary>
        /// Field and number names are looked up ignoring case.
        /// </summary>
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, double> Numbers = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each lookup returns null for every name until a caller assigns a real one.
        /// </summary>
        public Func<string, string> Prop = _ => null;
        public Func<string, string> ParentProp = _ => null;
        public Func<string, string> TopProp = _ => null;
    }
}
