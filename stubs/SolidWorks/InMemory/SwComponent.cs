// Stand-in for SolidWorks: a component of an in-memory assembly. A top-level component belongs to its
// assembly; the children of a sub-assembly component stand for the sub-assembly's own components in
// this context (name "Sub-1/Part-1", own suppression and visibility, the rest read from the source).
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwComponent : IComponent2
    {
        private readonly Dictionary<SwComponent, SwComponent> _children = new Dictionary<SwComponent, SwComponent>();
        private string _name, _path = "", _config = "";
        private bool _virtual, _excluded, _envelope;

        internal SwComponent(SwAssemblyDoc assembly, SwComponent parent, SwComponent source)
        {
            Assembly = assembly; Parent = parent; Source = source;
            if (source != null) { Suppression = source.Suppression; Visible = source.Visible; }
        }

        /// <summary>The assembly this component is a top-level component of (for a child: the parent's).</summary>
        public SwAssemblyDoc Assembly { get; }
        public SwComponent Parent { get; }
        /// <summary>For a child of a sub-assembly component: the sub-assembly's own component it stands for.</summary>
        public SwComponent Source { get; }
        public bool IsRoot { get; internal set; }

        public string Name2
        {
            get => IsRoot ? "" : Source != null ? Parent.Name2 + "/" + Source.Name2 : _name;
            set { if (Source == null) _name = value; }
        }
        public string PathName
        {
            get => IsRoot ? Assembly.PathName : Source != null ? Source.PathName : _path;
            set { if (Source == null) _path = value ?? ""; }
        }
        public string ReferencedConfiguration
        {
            get => IsRoot ? Assembly.ActiveConfigurationName : Source != null ? Source.ReferencedConfiguration : _config;
            set { if (Source == null) { _config = value ?? ""; Assembly.Dirty = true; } }
        }
        public bool IsVirtual { get => Source?.IsVirtual ?? _virtual; set => _virtual = value; }
        public bool ExcludeFromBOM { get => Source?.ExcludeFromBOM ?? _excluded; set { if (Source == null) _excluded = value; } }
        public bool Envelope { get => Source?.Envelope ?? _envelope; set => _envelope = value; }
        /// <summary>swComponentSuppressionState_e; resolved by default.</summary>
        public int Suppression { get; set; } = (int)swComponentSuppressionState_e.swComponentResolved;
        /// <summary>swComponentVisibilityState_e.</summary>
        public int Visible { get; set; } = (int)swComponentVisibilityState_e.swComponentVisible;
        public double X, Y, Z;
        public SwAppearance Appearance { get; } = new SwAppearance();

        /// <summary>The component's document, loaded into the session; null while suppressed.</summary>
        public SwModelDoc Model
            => IsRoot ? Assembly
             : Suppression == (int)swComponentSuppressionState_e.swComponentSuppressed ? null
             : Assembly.App.FindOrLoad(PathName);

        public List<SwComponent> Children()
        {
            if (IsRoot) return Assembly.Components.ToList();
            var sub = Model as SwAssemblyDoc;
            if (sub == null) return new List<SwComponent>();
            return sub.Components.Select(s =>
            {
                if (!_children.TryGetValue(s, out var c)) _children[s] = c = new SwComponent(Assembly, this, s);
                return c;
            }).ToList();
        }

        public IEnumerable<SwComponent> Descendants() => Children().SelectMany(c => new[] { c }.Concat(c.Descendants()));

        // ------------------------------------------------------------ IComponent2

        public string GetPathName() => PathName;
        public object GetModelDoc2() => Model;
        public object GetChildren() => Children().Cast<object>().ToArray();
        public IComponent2 GetParent() => Parent;
        public int GetSuppression2() => Suppression;
        public bool IsEnvelope() => Envelope;

        /// <summary>
        /// Data and ShowPopup are ignored and mark 0 is used, whereas SolidWorks takes the
        /// selection mark from the SelectData passed as Data.
        /// </summary>
        public bool Select4(bool Append, object Data, bool ShowPopup)
        {
            if (IsRoot) return false;
            Assembly.Selection.Add(this, Append, 0, this);
            return true;
        }

        public object GetMaterialPropertyValues2(int Config_opt, object Config_names)
            => Appearance.Get(Assembly.ConfigurationsFor(Config_opt, Config_names));
        public bool SetMaterialPropertyValues2(object MaterialPropertyValues, int Config_opt, object Config_names)
            => Appearance.Set(MaterialPropertyValues as double[], Assembly.ConfigurationsFor(Config_opt, Config_names));
        public bool RemoveMaterialProperty2(int Config_opt, object Config_names)
            => Appearance.Remove(Assembly.ConfigurationsFor(Config_opt, Config_names));

        public override string ToString() => Name2;
    }

    /// <summary>Appearance values (R, G, B, ambient, diffuse, specular, shininess, transparency, emission)
    /// by configuration, as Get/Set/RemoveMaterialPropertyValues keep them; -1 for "not set".</summary>
    public partial class SwAppearance
    {
        public Dictionary<string, double[]> ByConfiguration { get; } = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);

        public double[] Get(string[] configs)
        {
            foreach (var c in configs) if (ByConfiguration.TryGetValue(c ?? "", out var v)) return (double[])v.Clone();
            return Enumerable.Repeat(-1.0, 9).ToArray();
        }

        public bool Set(double[] values, string[] configs)
        {
            if (values == null || values.Length < 9 || configs.Length == 0) return false;
            foreach (var c in configs) ByConfiguration[c ?? ""] = (double[])values.Clone();
            return true;
        }

        public bool Remove(string[] configs)
        {
            bool any = false;
            foreach (var c in configs) any |= ByConfiguration.Remove(c ?? "");
            return any;
        }
    }
}
