// Stand-in for SolidWorks: the feature tree of the in-memory SolidWorks, bodies, cut-list folders,
// faces, sheet-metal definitions and mass properties. There is no geometry kernel: a test builds
// the tree and sets the values (thickness, mass, error codes...) the add-in reads.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwFeature : Feature
    {
        private SwCustomPropertyManager _props;

        internal SwFeature(SwModelDoc doc, SwFeature parent, string name, string typeName, object specificFeature)
        {
            Doc = doc; Parent = parent; Name = name; TypeName = typeName; SpecificFeature = specificFeature;
            if (specificFeature is SwBodyFolder bf) bf.Feature = this;
        }

        public SwModelDoc Doc { get; }
        public SwFeature Parent { get; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public List<SwFeature> SubFeatures { get; } = new List<SwFeature>();
        /// <summary>What GetSpecificFeature2 gives (e.g. a <see cref="SwBodyFolder"/> for a cut list); the feature itself when null.</summary>
        public object SpecificFeature { get; set; }
        /// <summary>The feature data; GetDefinition hands out a copy that ModifyDefinition writes back.</summary>
        public object Definition { get; set; }
        public bool Suppressed { get; set; }
        public HashSet<string> SuppressedIn { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>swFeatureError_e code (0 = none) and whether it is only a warning.</summary>
        public int ErrorCode { get; set; }
        public bool IsWarning { get; set; }

        public IEnumerable<SwFeature> SelfAndSubFeatures() => new[] { this }.Concat(SubFeatures.SelectMany(f => f.SelfAndSubFeatures()));

        private List<SwFeature> Siblings => Parent?.SubFeatures ?? Doc.Features;

        // ------------------------------------------------------------ IFeature

        public string GetTypeName2() => TypeName;

        public object GetNextFeature()
        {
            if (Parent != null) return null;
            int i = Siblings.IndexOf(this);
            return i >= 0 && i + 1 < Siblings.Count ? Siblings[i + 1] : null;
        }

        public object GetFirstSubFeature() => SubFeatures.FirstOrDefault();

        public object GetNextSubFeature()
        {
            if (Parent == null) return null;
            int i = Siblings.IndexOf(this);
            return i >= 0 && i + 1 < Siblings.Count ? Siblings[i + 1] : null;
        }

        public object GetSpecificFeature2() => SpecificFeature ?? this;

        public object GetDefinition() => Definition is SwSheetMetalFeatureData d ? d.Copy() : Definition;

        /// <summary>
        /// TopDoc and Component are ignored, and nothing is rebuilt: the stored copy just replaces
        /// the definition and marks the document dirty, whereas SolidWorks applies the edited
        /// definition to the model in the given assembly context.
        /// </summary>
        public bool ModifyDefinition(object Data, object TopDoc, object Component)
        {
            if (Data is SwSheetMetalFeatureData d)
            {
                if (!d.Accessing || !(Definition is SwSheetMetalFeatureData)) return false;
                Definition = d.Copy();
                d.ReleaseSelectionAccess();
            }
            else if (Data == null) return false;
            else Definition = Data;
            Doc.Dirty = true;
            return true;
        }

        public bool Select2(bool Append, int Mark)
        {
            Doc.Selection.Add(this, Append, Mark, null);
            return true;
        }

        public object IsSuppressed2(int Config_opt, object Config_names)
            => Doc.ConfigurationsFor(Config_opt, Config_names).Select(c => Suppressed || SuppressedIn.Contains(c ?? "")).ToArray();

        public int GetErrorCode2(out bool IsWarning)
        {
            IsWarning = this.IsWarning;
            return ErrorCode;
        }

        public ICustomPropertyManager CustomPropertyManager => Properties;
        public SwCustomPropertyManager Properties => _props ?? (_props = new SwCustomPropertyManager(Doc, null));

        public override string ToString() => Name;
    }

    /// <summary>A body folder: a cut list (swCutListType_e: 1 solid, 2 sheet metal, 3 weldment) or the solid-bodies folder.</summary>
    public partial class SwBodyFolder : IBodyFolder
    {
        public SwFeature Feature { get; internal set; }
        public List<SwBody> Bodies { get; } = new List<SwBody>();
        public int CutListType { get; set; }
        public int Updates { get; private set; }

        public int GetBodyCount() => Bodies.Count;
        public object GetBodies() => Bodies.Cast<object>().ToArray();
        public int GetCutListType() => CutListType;
        /// <summary>
        /// Only counts the call; no bodies are regrouped, unlike SolidWorks, which recomputes the
        /// cut list.
        /// </summary>
        public bool UpdateCutList() { Updates++; return true; }
    }

    public partial class SwBody : IBody2
    {
        internal SwBody(SwModelDoc doc, string name) { Doc = doc; Name = name; }

        public SwModelDoc Doc { get; }
        /// <summary>The component this body is seen through in an assembly, when it is.</summary>
        public SwComponent Component { get; set; }
        public string Name { get; set; }
        public bool SheetMetal { get; set; }
        /// <summary>swBodyType_e.</summary>
        public int BodyType { get; set; } = (int)swBodyType_e.swSolidBody;
        public bool Visible { get; set; } = true;
        public List<SwFeature> Features { get; } = new List<SwFeature>();
        /// <summary>A body-level material; empty: the part's material applies.</summary>
        public string Material { get; set; } = "";
        public string MaterialDatabase { get; set; } = "";
        public double Mass { get; set; }
        public double Volume { get; set; }
        public double[] MaterialValues { get; set; }

        public bool IsSheetMetal() => SheetMetal;
        public object GetFeatures() => Features.Cast<object>().ToArray();

        /// <summary>
        /// Data is ignored and the body is always selected with mark 0, whereas SolidWorks takes
        /// the selection mark from the SelectData object passed here.
        /// </summary>
        public bool Select2(bool Append, object Data)
        {
            Doc.Selection.Add(this, Append, 0, Component);
            return true;
        }

        public string GetMaterialPropertyName(string ConfigName, out string Database)
        {
            if (Material.Length > 0 || !(Doc is SwPartDoc part)) { Database = MaterialDatabase; return Material; }
            return part.GetMaterialPropertyName2(ConfigName, out Database);
        }

        public object MaterialPropertyValues2
        {
            get => MaterialValues != null ? (double[])MaterialValues.Clone() : Enumerable.Repeat(-1.0, 9).ToArray();
            set => MaterialValues = value is double[] v && v.Length >= 9 ? (double[])v.Clone() : null;
        }

        /// <summary>
        /// Config_opt and Config_names are ignored: the single stored material is dropped for every
        /// configuration at once, whereas SolidWorks removes it only for the configurations the
        /// options pick.
        /// </summary>
        public bool RemoveMaterialProperty(int Config_opt, object Config_names)
        {
            bool had = MaterialValues != null;
            MaterialValues = null;
            return had;
        }

        public override string ToString() => Name;
    }

    public partial class SwFace : IFace2
    {
        public SwFace(SwBody body) { Body = body; }

        public SwBody Body { get; }
        public SwAppearance Appearance { get; } = new SwAppearance();

        public object GetBody() => Body;
        public object GetMaterialPropertyValues2(int Config_opt, object Config_names) => Appearance.Get(Body.Doc.ConfigurationsFor(Config_opt, Config_names));
        public bool SetMaterialPropertyValues2(object MaterialPropertyValues, int Config_opt, object Config_names)
            => Appearance.Set(MaterialPropertyValues as double[], Body.Doc.ConfigurationsFor(Config_opt, Config_names));
        public bool RemoveMaterialProperty2(int Config_opt, object Config_names) => Appearance.Remove(Body.Doc.ConfigurationsFor(Config_opt, Config_names));
    }

    /// <summary>Sheet-metal feature data (lengths in metres). A copy is edited between AccessSelections and ModifyDefinition.</summary>
    public partial class SwSheetMetalFeatureData : ISheetMetalFeatureData
    {
        public double Thickness { get; set; }
        public double BendRadius { get; set; }
        public double KFactor { get; set; } = 0.5;
        public double BendAllowance { get; set; }
        /// <summary>swBendAllowanceTypes_e.</summary>
        public int BendAllowanceType { get; set; } = (int)swBendAllowanceTypes_e.swBendAllowanceKFactor;
        public bool UseMaterialSheetMetalParameters { get; set; }
        public bool UseGaugeTable { get; set; }
        public string GaugeTablePath { get; set; } = "";
        public SwCustomBendAllowance CustomBendAllowance { get; set; } = new SwCustomBendAllowance();
        public HashSet<int> OverriddenParameters { get; private set; } = new HashSet<int>();
        public bool Accessing { get; private set; }

        internal SwSheetMetalFeatureData Copy()
        {
            var c = (SwSheetMetalFeatureData)MemberwiseClone();
            c.CustomBendAllowance = CustomBendAllowance?.Copy();
            c.OverriddenParameters = new HashSet<int>(OverriddenParameters);
            c.Accessing = false;
            return c;
        }

        /// <summary>
        /// TopDoc and Component are ignored and the model is not rolled back; only the Accessing
        /// flag is set, which ModifyDefinition then requires.
        /// </summary>
        public bool AccessSelections(object TopDoc, object Component) { Accessing = true; return true; }
        public void ReleaseSelectionAccess() => Accessing = false;
        public CustomBendAllowance GetCustomBendAllowance() => CustomBendAllowance?.Copy();
        public void SetCustomBendAllowance(object CustomBendAllowanceData)
        {
            if (CustomBendAllowanceData is SwCustomBendAllowance b) { CustomBendAllowance = b.Copy(); BendAllowanceType = b.Type; KFactor = b.KFactor; BendAllowance = b.BendAllowance; }
        }

        public void GetUseGaugeTable(out bool UseGaugeTable, out string GaugeTablePath) { UseGaugeTable = this.UseGaugeTable; GaugeTablePath = this.GaugeTablePath; }
        public void SetUseGaugeTable(bool UseGaugeTable, string GaugeTablePath) { this.UseGaugeTable = UseGaugeTable; this.GaugeTablePath = GaugeTablePath ?? ""; }
        public bool SetOverrideDefaultParameter2(int Param, bool Override)
        {
            if (Override) OverriddenParameters.Add(Param); else OverriddenParameters.Remove(Param);
            return true;
        }
    }

    public partial class SwCustomBendAllowance : CustomBendAllowance
    {
        public int Type { get; set; } = (int)swBendAllowanceTypes_e.swBendAllowanceKFactor;
        public double KFactor { get; set; } = 0.5;
        public double BendAllowance { get; set; }
        public double BendDeduction { get; set; }

        internal SwCustomBendAllowance Copy() => (SwCustomBendAllowance)MemberwiseClone();
    }

    /// <summary>Mass and volume: the sum of the bodies added, else the values a test set on the document.</summary>
    public partial class SwMassProperty : IMassProperty
    {
        private readonly SwModelDoc _doc;
        private readonly List<SwBody> _bodies = new List<SwBody>();

        internal SwMassProperty(SwModelDoc doc) { _doc = doc; }

        public bool UseSystemUnits { get; set; } = true;

        public bool AddBodies(object BodyArray)
        {
            var bodies = (BodyArray as object[])?.OfType<SwBody>().ToList();
            if (bodies == null || bodies.Count == 0) return false;
            _bodies.AddRange(bodies);
            return true;
        }

        public double Mass => _bodies.Count > 0 ? _bodies.Sum(b => b.Mass) : _doc.Mass;
        public double Volume => _bodies.Count > 0 ? _bodies.Sum(b => b.Volume) : _doc.Volume;
    }
}
