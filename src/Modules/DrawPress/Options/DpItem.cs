using Sofa.Sw;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>Fila de la cola de trabajo (archivo o raíz de ensamblaje).</summary>
    internal sealed class DpItem
    {
        public string Path;
        public string Config;
        public string LevelNo = "";
        public int Sequence;
        /// <summary>
        /// Recomputed from Path on every read, so it follows later changes to Path.
        /// </summary>
        public bool IsDrawing { get { return SwDocs.IsDrawing(Path); } }
        public override string ToString() { return Path; }
    }
}
