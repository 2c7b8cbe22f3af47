/*
 * Models the rows and sheet entries used by the nesting UI. NestRow holds one part's row, with
 * name, path and size in plain properties. Include, Material, Thickness and Qty go through the
 * base class Set helper. NestSheetEntry ties a group, one packed sheet and its index together, and
 * turns them into a single display label.
 */
using System;
using System.IO;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.Util;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    // Řádek dílu pro nesting.
    public sealed class NestRow : ObservableObject
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        private bool _include = true;
        public bool Include { get { return _include; } set { Set(ref _include, value); } }
        private string _material = "";
        /// <summary>
        /// A null material is stored as an empty string, so the property never returns null.
        /// </summary>
        public string Material { get { return _material; } set { Set(ref _material, value ?? ""); } }
        private double _thickness;
        public double Thickness { get { return _thickness; } set { Set(ref _thickness, value); } }
        private int _qty = 1;
        public int Qty { get { return _qty; } set { Set(ref _qty, value); } }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Filled only by internal code; it is not part of the editable row state.
        /// </summary>
        internal NestPart Part;
    }

    // Plachta v UI = skupina + plachta + index.
    internal sealed class NestSheetEntry
    {
        public NestGroup Group;
        public PackedSheet Sheet;
        public int Index;
        public override string ToString()
        {
            // An empty group material is shown as "-". Utilization is a fraction, so it is
            // multiplied by 100 and formatted to one decimal; for example, 0.853 is shown as
            // 85.3%.
            return (string.IsNullOrEmpty(Group.Material) ? "-" : Group.Material) + " · " + SpNum.Format(Group.Thickness, 2) + " mm · #" + Index + " · "
                + Sheet.Sheet + " · " + SpNum.Format(Sheet.Utilization * 100, 1) + "%";
        }
    }
}
