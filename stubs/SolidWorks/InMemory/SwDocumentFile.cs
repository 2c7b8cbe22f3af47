// Stand-in for SolidWorks: the file format of the in-memory SolidWorks. A saved .SLDPRT/.SLDASM/.SLDDRW
// is a small JSON file of the document (properties, configurations, material, components, sheets and
// views) that opening the path reads back. A file that is not in this format (e.g. a real SolidWorks
// file) opens as an empty document of its type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwPropertyData { public string Name; public int Type; public string Value; }

    public partial class SwConfigurationData
    {
        /// <summary>
        /// Documents are saved as the JavaScriptSerializer form of these plain data classes rather
        /// than in SolidWorks's own model format. Save copies a document's properties,
        /// configurations, components and sheets out, and ReadInto copies them back into a created
        /// document, so features, bodies and other geometry do not survive a save and reopen here
        /// as they would in SolidWorks.
        /// </summary>
        public string Name, Material, MaterialDatabase;
        public int ChildComponentDisplayInBOM = 2;
        public List<SwPropertyData> Properties = new List<SwPropertyData>();
    }

    public partial class SwComponentData
    {
        public string Name, Path, Configuration;
        public int Suppression, Visible;
        public bool Virtual, ExcludeFromBOM, Envelope;
        public double X, Y, Z;
    }

    public partial class SwViewData
    {
        public string Name, Model, Configuration, Orientation;
        public double X, Y, Width, Height;
    }

    public partial class SwSheetData
    {
        public string Name, Template, CustomPropertyView;
        public double Width, Height, Scale1, Scale2;
        public int PaperSize;
        public bool FirstAngle;
        public List<SwViewData> Views = new List<SwViewData>();
    }

    public partial class SwDocumentData
    {
        public int Type;
        public string ActiveConfiguration, CurrentSheet;
        public double Mass, Volume;
        public List<SwPropertyData> Properties = new List<SwPropertyData>();
        public List<SwConfigurationData> Configurations = new List<SwConfigurationData>();
        public List<SwComponentData> Components = new List<SwComponentData>();
        public List<SwSheetData> Sheets = new List<SwSheetData>();
    }

    public static partial class SwDocumentFile
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>Writes the document to <paramref name="path"/>; <paramref name="remap"/> changes the referenced paths (Pack and Go).</summary>
        public static void Save(SwModelDoc doc, string path, Func<string, string> remap = null)
        {
            remap = remap ?? (p => p);
            var data = new SwDocumentData
            {
                Type = (int)doc.Type,
                ActiveConfiguration = doc.ActiveConfiguration?.Name,
                Mass = doc.Mass,
                Volume = doc.Volume,
                Properties = Props(doc.Properties),
                Configurations = doc.Configurations.Select(c => new SwConfigurationData
                {
                    Name = c.Name, Material = c.Material, MaterialDatabase = c.MaterialDatabase,
                    ChildComponentDisplayInBOM = c.ChildComponentDisplayInBOM, Properties = Props(c.Properties)
                }).ToList()
            };
            if (doc is SwAssemblyDoc a)
                data.Components = a.Components.Select(c => new SwComponentData
                {
                    Name = c.Name2, Path = remap(c.PathName), Configuration = c.ReferencedConfiguration, Suppression = c.Suppression,
                    Visible = c.Visible, Virtual = c.IsVirtual, ExcludeFromBOM = c.ExcludeFromBOM, Envelope = c.Envelope, X = c.X, Y = c.Y, Z = c.Z
                }).ToList();
            if (doc is SwDrawingDoc d)
            {
                data.CurrentSheet = d.CurrentSheet?.Name;
                data.Sheets = d.Sheets.Select(s => new SwSheetData
                {
                    Name = s.Name, Template = s.TemplateName, CustomPropertyView = s.CustomPropertyView, Width = s.Width, Height = s.Height,
                    Scale1 = s.Scale1, Scale2 = s.Scale2, PaperSize = s.PaperSize, FirstAngle = s.FirstAngle,
                    Views = s.Views.Select(v => new SwViewData
                    {
                        Name = v.Name, Model = remap(v.ModelPath), Configuration = v.ReferencedConfiguration, Orientation = v.Orientation,
                        X = v.X, Y = v.Y, Width = v.Width, Height = v.Height
                    }).ToList()
                }).ToList();
            }
            File.WriteAllText(path, Json.Serialize(data));
        }

        private static List<SwPropertyData> Props(SwCustomPropertyManager m)
            => m.Items.Select(p => new SwPropertyData { Name = p.Name, Type = p.Type, Value = p.Value }).ToList();

        /// <summary>A document read from disk (not registered in the session); null for a path of no SolidWorks type.</summary>
        public static SwModelDoc Load(SwApp app, string path)
        {
            var doc = app.Create(SwApp.TypeFromExtension(path), Path.GetFullPath(path));
            if (doc == null) return null;
            ReadInto(doc, path);
            doc.Visible = false;
            doc.ReadOnly = (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
            return doc;
        }

        /// <summary>Replaces the properties, configurations, components and sheets of the document with the file's.</summary>
        public static void ReadInto(SwModelDoc doc, string path)
        {
            SwDocumentData data;
            try { data = Json.Deserialize<SwDocumentData>(File.ReadAllText(path)); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is IOException) { data = null; }
            if (data == null || data.Type != (int)doc.Type) { doc.Dirty = false; return; }

            // Mass and volume come back exactly as the stored numbers; SolidWorks derives them
            // from the geometry and the material instead.
            doc.Mass = data.Mass;
            doc.Volume = data.Volume;
            Fill(doc.Properties, data.Properties);
            doc.Configurations.Clear();
            foreach (var cd in data.Configurations ?? new List<SwConfigurationData>())
            {
                var c = doc.AddConfiguration(cd.Name);
                if (c == null) continue;
                c.Material = cd.Material ?? ""; c.MaterialDatabase = cd.MaterialDatabase ?? ""; c.ChildComponentDisplayInBOM = cd.ChildComponentDisplayInBOM;
                Fill(c.Properties, cd.Properties);
            }
            if (!doc.ShowConfiguration2(data.ActiveConfiguration ?? "") && doc.Configurations.Count > 0) doc.ShowConfiguration2(doc.Configurations[0].Name);
            if (doc is SwAssemblyDoc a)
            {
                a.Components.Clear();
                foreach (var cd in data.Components ?? new List<SwComponentData>())
                {
                    var c = new SwComponent(a, null, null)
                    {
                        Name2 = cd.Name, PathName = cd.Path, ReferencedConfiguration = cd.Configuration, Suppression = cd.Suppression, Visible = cd.Visible,
                        IsVirtual = cd.Virtual, ExcludeFromBOM = cd.ExcludeFromBOM, Envelope = cd.Envelope, X = cd.X, Y = cd.Y, Z = cd.Z
                    };
                    a.Components.Add(c);
                }
            }
            if (doc is SwDrawingDoc d)
            {
                d.Sheets.Clear();
                d.CurrentSheet = null;
                foreach (var sd in data.Sheets ?? new List<SwSheetData>())
                {
                    var s = d.AddSheet(sd.Name, sd.Template, sd.Width, sd.Height);
                    s.CustomPropertyView = sd.CustomPropertyView ?? ""; s.Scale1 = sd.Scale1; s.Scale2 = sd.Scale2; s.PaperSize = sd.PaperSize; s.FirstAngle = sd.FirstAngle;
                    foreach (var vd in sd.Views ?? new List<SwViewData>())
                    {
                        var v = d.AddView(vd.Model, vd.Configuration, s, vd.Name);
                        v.Orientation = vd.Orientation ?? ""; v.X = vd.X; v.Y = vd.Y; v.Width = vd.Width; v.Height = vd.Height;
                    }
                }
                d.CurrentSheet = d.FindSheet(data.CurrentSheet ?? "") ?? d.Sheets.FirstOrDefault();
            }
            doc.Dirty = false;
        }

        private static void Fill(SwCustomPropertyManager m, List<SwPropertyData> props)
        {
            m.Items.Clear();
            foreach (var p in props ?? new List<SwPropertyData>())
                m.Items.Add(new SwCustomProperty { Name = p.Name, Type = p.Type, Value = p.Value ?? "" });
        }
    }
}
