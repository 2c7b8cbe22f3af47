using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Host
{
    /// <summary>Bir akışın blokları arasında paylaşılan bağlam: model, iş, çarpan, çıktı klasörü, üretilen dosyalar ve torba.</summary>
    internal sealed class FlowContext
    {
        private SwNode _tree;
        private bool _treeBuilt;

        public ISldWorks App { get; set; }
        public IModelDoc2 Model { get; set; }
        public JobContext Job { get; set; }
        public double Multiplier { get; set; } = 1;
        public string OutputFolder { get; set; }
        public List<string> ProducedFiles { get; } = new List<string>();
        public Dictionary<string, object> Bag { get; } = new Dictionary<string, object>();

        /// <summary>Montaj ağacı (çarpanla); montaj değilse null. İlk okumada kurulur.</summary>
        public SwNode Tree
        {
            get
            {
                if (!_treeBuilt)
                {
                    _tree = Model != null && Model.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY
                        ? SwTree.Build(Model, new SwTreeOptions { Multiplier = Multiplier })
                        : null;
                    _treeBuilt = true;
                }
                return _tree;
            }
        }

        /// <summary>Montajı değiştiren bloklardan sonra ağaç yeniden kurulsun.</summary>
        public void InvalidateTree() { _tree = null; _treeBuilt = false; }

        /// <summary>Önce modelin kendisi, sonra ağaçtaki her bileşen dosyası (bir kez).</summary>
        public IEnumerable<string> AllFiles()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string top = Model?.GetPathName();
            if (!string.IsNullOrEmpty(top) && seen.Add(top)) yield return top;
            if (Tree == null) yield break;
            foreach (var n in Tree.Descendants())
                if (!string.IsNullOrEmpty(n.Path) && seen.Add(n.Path)) yield return n.Path;
        }

        public T Get<T>(string key) => Bag.TryGetValue(key, out object v) && v is T t ? t : default(T);
    }

    /// <summary>Eklentideki bütün akış blokları: her somut IFlowBlock sınıfından yeni bir örnek.</summary>
    internal static class FlowBlockCatalog
    {
        public static List<IFlowBlock> All()
        {
            Type[] types;
            try { types = typeof(IFlowBlock).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(IsBlock)
                .Select(t => (IFlowBlock)Activator.CreateInstance(t))
                .OrderBy(b => b.Id, StringComparer.Ordinal)
                .ToList();
        }

        private static bool IsBlock(Type t)
        {
            try
            {
                return t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                    && typeof(IFlowBlock).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null;
            }
            catch (TypeLoadException) { return false; }   // a type whose fields need an assembly that is not there (WPF off Windows)
        }
    }
}
