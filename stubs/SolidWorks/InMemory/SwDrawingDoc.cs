// Stand-in for SolidWorks: a drawing of the in-memory SolidWorks: sheets (format, size, scale), views
// referencing models and configurations, annotations, BOM tables and balloons as records, events.
// Nothing is drawn; outlines and sizes are the values a test sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwDrawingDoc : SwModelDoc, DrawingDoc
    {
        private int _views;

        public SwDrawingDoc(SwApp app, string path) : base(app, path, swDocumentTypes_e.swDocDRAWING)
        {
        }

        public List<SwSheet> Sheets { get; } = new List<SwSheet>();
        public SwSheet CurrentSheet { get; set; }
        /// <summary>True while the sheet format (template) is being edited.</summary>
        public bool EditingTemplate { get; private set; }

        public SwSheet AddSheet(string name, string templateName = "", double width = 0.42, double height = 0.297)
        {
            var s = new SwSheet(this, name) { TemplateName = templateName ?? "", Width = width, Height = height };
            Sheets.Add(s);
            if (CurrentSheet == null) CurrentSheet = s;
            Dirty = true;
            return s;
        }

        /// <summary>A view of a model on a sheet (the current one by default).</summary>
        public SwView AddView(string modelPath, string configuration = "", SwSheet sheet = null, string name = null)
        {
            sheet = sheet ?? CurrentSheet ?? AddSheet("Sheet1");
            var v = new SwView(this, sheet, name ?? "Drawing View" + ++_views) { ModelPath = modelPath ?? "", ReferencedConfiguration = configuration ?? "" };
            sheet.Views.Add(v);
            Dirty = true;
            return v;
        }

        public SwSheet FindSheet(string name) => Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerable<SwView> AllViews() => Sheets.SelectMany(s => s.Views);

        public override IEnumerable<string> References()
            => AllViews().Select(v => v.ModelPath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);

        internal override bool ReplaceReference(string oldPath, string newPath)
        {
            bool any = false;
            foreach (var v in AllViews().Where(v => string.Equals(v.ModelPath, oldPath, StringComparison.OrdinalIgnoreCase)))
            { v.ModelPath = newPath; any = true; }
            if (any) Dirty = true;
            return any;
        }

        internal override bool Delete(object o)
        {
            if (o is SwView v) return v.Sheet.Views.Remove(v);
            if (o is SwAnnotation a) return AllViews().Any(x => x.Annotations.Remove(a));
            return base.Delete(o);
        }

        // ------------------------------------------------------------ IDrawingDoc

        /// <summary>For each sheet: the sheet's own view, then its drawing views.</summary>
        public object GetViews() => Sheets.Select(s => (object)new object[] { s.SheetView }.Concat(s.Views).ToArray()).ToArray();
        public object GetFirstView() => CurrentSheet?.SheetView;
        public object GetSheetNames() => Sheets.Select(s => s.Name).ToArray();
        public object GetCurrentSheet() => CurrentSheet;

        public bool ActivateSheet(string Name)
        {
            var s = FindSheet(Name);
            if (s == null) return false;
            CurrentSheet = s;
            return true;
        }

        public ISheet get_Sheet(string Name) => FindSheet(Name);

        public void EditSheet() => EditingTemplate = false;
        public void EditTemplate() => EditingTemplate = true;

        /// <summary>
        /// RemoveModifiedNotes is ignored here, while SolidWorks uses it to drop notes changed in
        /// the old sheet format.
        /// </summary>
        public bool SetupSheet5(string Name, int PaperSize, int TemplateIn, double Scale1, double Scale2, bool FirstAngle, string TemplateName, double Width, double Height, string PropertyViewName, bool RemoveModifiedNotes)
        {
            var s = FindSheet(Name);
            if (s == null) return false;
            if (!string.IsNullOrEmpty(TemplateName) && !File.Exists(TemplateName)) return false;
            s.PaperSize = PaperSize; s.TemplateIn = TemplateIn; s.Scale1 = Scale1; s.Scale2 = Scale2; s.FirstAngle = FirstAngle;
            s.TemplateName = TemplateName ?? ""; s.Width = Width; s.Height = Height; s.CustomPropertyView = PropertyViewName ?? "";
            Dirty = true;
            return true;
        }

        /// <summary>A named view ("*Front", "*Isometric"...) of a model; null when the model cannot be found.</summary>
        public IView CreateDrawViewFromModelView3(string ModelName, string ViewName, double LocX, double LocY, double LocZ)
        {
            var model = App.FindOrLoad(ModelName);
            if (model == null || model.Type == swDocumentTypes_e.swDocDRAWING) return null;
            var v = AddView(model.PathName, model.ActiveConfigurationName);
            v.Orientation = ViewName ?? "";
            v.X = LocX; v.Y = LocY;
            return v;
        }

        /// <summary>A flat-pattern view of the selected view's part.</summary>
        public IView CreateUnfoldedViewAt3(double X, double Y, double Z, bool NotAligned)
        {
            // NotAligned and Z are ignored and any part is accepted, whereas SolidWorks makes a
            // flat-pattern view only of a sheet-metal part.
            var parent = Selection.Objects.OfType<SwView>().FirstOrDefault(v => !v.IsSheetView);
            if (parent == null || !(App.FindOrLoad(parent.ModelPath) is SwPartDoc)) return null;
            var v = AddView(parent.ModelPath, parent.ReferencedConfiguration, parent.Sheet);
            v.Orientation = "FlatPattern";
            v.X = X; v.Y = Y;
            return v;
        }

        /// <summary>Inserts no model items: the stand-in models have no dimensions to bring in.</summary>
        public object InsertModelAnnotations3(int Option, int Types, bool AllViews, bool DuplicateDims, bool HiddenFeatureDims, bool UsePlacementInSketch)
            => new object[0];

        public IAutoBalloonOptions CreateAutoBalloonOptions() => new SwAutoBalloonOptions();

        /// <summary>One balloon per top-level component of the assembly shown in each selected view.</summary>
        public object AutoBalloon5(IAutoBalloonOptions BalloonOptions)
        {
            // BalloonOptions.Layout is ignored and the balloons get no position, unlike
            // SolidWorks, which lays them out around the view by the options.
            var made = new List<object>();
            foreach (var v in Selection.Objects.OfType<SwView>().Where(v => !v.IsSheetView))
            {
                if (!(v.ReferencedDocument is SwAssemblyDoc asm)) continue;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in asm.Components.Where(c => c.Suppression != (int)swComponentSuppressionState_e.swComponentSuppressed))
                {
                    if (BalloonOptions.IgnoreMultiple && !seen.Add(c.PathName)) continue;
                    var a = new SwAnnotation { Type = (int)swAnnotationType_e.swNote, Name = "Balloon" + (v.Annotations.Count + 1) };
                    v.Annotations.Add(a);
                    made.Add(a);
                }
            }
            if (made.Count > 0) Dirty = true;
            return made.ToArray();
        }

        // ------------------------------------------------------------ events

        public event DDrawingDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DDrawingDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
        public event DDrawingDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
        public event DDrawingDocEvents_DestroyNotify2EventHandler DestroyNotify2;

        protected override int FireFileSaveNotify(string fileName) => FileSaveNotify?.Invoke(fileName) ?? 0;
        protected override int FireFileSaveAsNotify2(string fileName) => FileSaveAsNotify2?.Invoke(fileName) ?? 0;
        protected override int FireFileSavePostNotify(int saveType, string fileName) => FileSavePostNotify?.Invoke(saveType, fileName) ?? 0;
        protected override int FireDestroyNotify2(int destroyType) => DestroyNotify2?.Invoke(destroyType) ?? 0;
    }

    public partial class SwSheet : ISheet
    {
        internal SwSheet(SwDrawingDoc drawing, string name)
        {
            Drawing = drawing; Name = name;
            SheetView = new SwView(drawing, this, name) { IsSheetView = true };
        }

        public SwDrawingDoc Drawing { get; }
        public string Name { get; set; }
        public string TemplateName { get; set; } = "";
        /// <summary>Size in metres.</summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public int PaperSize { get; set; } = 12;   // swDwgPapersUserDefined
        public int TemplateIn { get; set; } = 12;
        public double Scale1 { get; set; } = 1;
        public double Scale2 { get; set; } = 1;
        public bool FirstAngle { get; set; } = true;
        public string CustomPropertyView { get; set; } = "";
        public int TemplateReloads { get; private set; }
        /// <summary>The sheet itself as a view (first of GetViews, GetFirstView).</summary>
        public SwView SheetView { get; }
        public List<SwView> Views { get; } = new List<SwView>();

        public string GetName() => Name;
        public string GetTemplateName() => TemplateName;
        /// <summary>[paper size, template, scale 1, scale 2, first angle, width, height].</summary>
        public object GetProperties2() => new double[] { PaperSize, TemplateIn, Scale1, Scale2, FirstAngle ? 1 : 0, Width, Height };
        public void GetSize(ref double Width, ref double Height) { Width = this.Width; Height = this.Height; }

        /// <summary>0 when the sheet format file is there to reload, 1 otherwise.</summary>
        public int ReloadTemplate(bool KeepModifications)
        {
            // KeepModifications is ignored, and only a counter moves: the sheet's contents are not
            // reloaded from the format file as SolidWorks does.
            if (TemplateName.Length == 0 || !File.Exists(TemplateName)) return 1;
            TemplateReloads++;
            return 0;
        }

        /// <summary>
        /// AutoScale is ignored; the scale is stored exactly as given.
        /// </summary>
        public bool SetScale(double Numerator, double Denominator, bool FirstAngle, bool AutoScale)
        {
            if (Numerator <= 0 || Denominator <= 0) return false;
            Scale1 = Numerator; Scale2 = Denominator; this.FirstAngle = FirstAngle;
            Drawing.Dirty = true;
            return true;
        }

        public override string ToString() => Name;
    }

    public partial class SwView : IView
    {
        internal SwView(SwDrawingDoc drawing, SwSheet sheet, string name) { Drawing = drawing; Sheet = sheet; Name = name; }

        public SwDrawingDoc Drawing { get; }
        public SwSheet Sheet { get; }
        public bool IsSheetView { get; internal set; }
        public string Name { get; set; }
        public string ModelPath { get; set; } = "";
        public string ReferencedConfiguration { get; set; } = "";
        /// <summary>Model view it was made from ("*Front", "FlatPattern"...).</summary>
        public string Orientation { get; set; } = "";
        /// <summary>Centre and size on the sheet, in metres.</summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int DisplayMode { get; set; }
        public List<SwAnnotation> Annotations { get; } = new List<SwAnnotation>();
        public List<SwBomTable> BomTables { get; } = new List<SwBomTable>();

        public SwAnnotation AddAnnotation(int type, string name, bool dangling = false)
        {
            var a = new SwAnnotation { Type = type, Name = name, Dangling = dangling };
            Annotations.Add(a);
            return a;
        }

        public string GetName2() => Name;

        public object GetNextView()
        {
            if (IsSheetView) return Sheet.Views.FirstOrDefault();
            int i = Sheet.Views.IndexOf(this);
            return i >= 0 && i + 1 < Sheet.Views.Count ? Sheet.Views[i + 1] : null;
        }

        public object GetAnnotations() => Annotations.Cast<object>().ToArray();
        public object GetOutline() => new[] { X - Width / 2, Y - Height / 2, X + Width / 2, Y + Height / 2 };

        public object Position
        {
            get => new[] { X, Y };
            set { if (value is double[] p && p.Length >= 2) { X = p[0]; Y = p[1]; } }
        }

        public string GetReferencedModelName() => ModelPath;
        public object ReferencedDocument => IsSheetView ? null : Drawing.App.FindOrLoad(ModelPath);

        /// <summary>
        /// Only Mode is kept; UseParent, Facetted, Edges and ShowHidden are ignored.
        /// </summary>
        public bool SetDisplayMode4(bool UseParent, int Mode, bool Facetted, bool Edges, bool ShowHidden)
        {
            DisplayMode = Mode;
            return true;
        }

        /// <summary>
        /// X, Y, UseAnchorPoint, Hidden, IndentedNumberingType and DetailedCutList are ignored and
        /// the table holds no rows, whereas SolidWorks builds the rows from the assembly and places
        /// the table there.
        /// </summary>
        public object InsertBomTable4(bool UseAnchorPoint, double X, double Y, int AnchorType, int BomType, string Configuration, string TableTemplate, bool Hidden, int IndentedNumberingType, bool DetailedCutList)
        {
            if (IsSheetView || !(ReferencedDocument is SwAssemblyDoc)) return null;
            if (!string.IsNullOrEmpty(TableTemplate) && !File.Exists(TableTemplate)) return null;
            var t = new SwBomTable { BomType = BomType, Configuration = Configuration ?? "", Template = TableTemplate ?? "", AnchorType = AnchorType };
            BomTables.Add(t);
            Drawing.Dirty = true;
            return t;
        }

        public override string ToString() => Name;
    }

    public partial class SwAnnotation : IAnnotation
    {
        /// <summary>swAnnotationType_e.</summary>
        public int Type;
        public string Name = "";
        public bool Dangling;

        int IAnnotation.GetType() => Type;
        public string GetName() => Name;
        public bool IsDangling() => Dangling;
    }

    public partial class SwBomTable
    {
        public int BomType, AnchorType;
        public string Configuration, Template;
    }

    public partial class SwAutoBalloonOptions : IAutoBalloonOptions
    {
        public int Layout { get; set; }
        public bool IgnoreMultiple { get; set; }
    }

    public partial class SwSketchManager : ISketchManager
    {
        private readonly SwModelDoc _doc;
        internal SwSketchManager(SwModelDoc doc) { _doc = doc; }

        public SketchPicture InsertSketchPicture(string FileName) => _doc.InsertPicture(FileName);
    }

    public partial class SwSketchPicture : SketchPicture
    {
        internal SwSketchPicture(string file) { FileName = file; }

        public string FileName { get; }
        public SwFeature Feature { get; internal set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }

        /// <summary>
        /// KeepAspectRatio is ignored and both sizes are stored as given, while SolidWorks keeps
        /// the picture's proportions when it is true.
        /// </summary>
        public bool SetSize(double Width, double Height, bool KeepAspectRatio) { this.Width = Width; this.Height = Height; return true; }
        public bool SetOrigin(double X, double Y) { this.X = X; this.Y = Y; return true; }
        public object GetFeature() => Feature;
    }
}
