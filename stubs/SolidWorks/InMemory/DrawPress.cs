// Stand-in for SolidWorks: the in-memory side of the members only DrawPress calls.
using System.Collections.Generic;

namespace SolidWorks.InMemory
{
    public partial class SwApp
    {
        private readonly HashSet<int> _hiddenTypes = new HashSet<int>();

        /// <summary>Documents of this type opened from now on stay without a window (and inactive).</summary>
        public void DocumentVisible(bool Visible, int Type)
        {
            if (Visible) _hiddenTypes.Remove(Type); else _hiddenTypes.Add(Type);
        }
    }
}
