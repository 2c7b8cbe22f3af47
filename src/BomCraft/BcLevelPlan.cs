using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace NorroBex.Modules.BomCraft
{
    /// <summary>O plano calculado: o que será gravado, e os valores atuais de cada ocorrência.</summary>
    internal sealed class BcLevelPlan
    {
        public BcLevelOptions Options;
        public string TopPath;
        public IModelDoc2 Root;
        public Dictionary<string, IModelDoc2> Models = new Dictionary<string, IModelDoc2>();     // por SwDocs.Key
        public List<LevelAssignment> Assignments = new List<LevelAssignment>();
        public Dictionary<LevelAssignment, (string, string)> Current = new Dictionary<LevelAssignment, (string, string)>();   // (nível, qtd) atuais
    }
}
