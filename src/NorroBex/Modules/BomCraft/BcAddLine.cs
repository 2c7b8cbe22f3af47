using System.Collections.Generic;

namespace NorroBex.Modules.BomCraft
{
    // One line of an ERP list after merging: code (+ configuration), summed
    // quantity, and the file it resolved to (null when missing or ambiguous).
    internal sealed class BcAddLine
    {
        public string Code;
        public string Config;
        public double Qty;
        public string Path;
        public string Status;                                  // Resolved | Missing | Ambiguous
        public List<string> Candidates = new List<string>();
    }
}
