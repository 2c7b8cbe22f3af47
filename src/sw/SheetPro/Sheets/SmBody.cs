/*
 * Holds the data gathered for one sheet metal body: its cut-list, sheet metal and flat pattern
 * features, thickness, bend settings, material and properties. Property keys ignore case.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>Tek bir sac parça gövdesi hakkında toplanan bilgi.</summary>
    internal sealed class SmBody
    {
        public IFeature CutList;
        public IFeature SheetMetalFeature;
        public IFeature FlatPattern;
        public double ThicknessMm, BendRadiusMm;
        public int BendAllowanceType;
        public double KFactor, BendAllowanceValueMm;
        /// <summary>Aynı desenin gövdeleri; Body ilkini döndürür.</summary>
        public readonly List<IBody2> Bodies = new List<IBody2>();
        public IBody2 Body => Bodies.FirstOrDefault();
        /// <summary>
        /// Never below 1, so an entry whose Bodies list is still empty counts as one part.
        /// </summary>
        public int Count => System.Math.Max(1, Bodies.Count);
        public string CutListName = "";
        public string BodyName = "";
        public string Material = "";
        public Dictionary<string, string> Props = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }
}
