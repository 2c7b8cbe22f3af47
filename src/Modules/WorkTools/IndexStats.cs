/*
 * Counts the outcomes of one indexing pass and formats them compactly, e.g. "+3 ~1 -0 =10", adding
 * " !n" only when there were failures.
 */
namespace NorroBex.Modules.WorkTools
{
    /// İndeksleme sayaçları.
    internal sealed class IndexStats
    {
        public int Added, Updated, Removed, Unchanged, Failed;
        public bool Cancelled;

        public override string ToString()
        {
            return "+" + Added + " ~" + Updated + " -" + Removed + " =" + Unchanged + (Failed > 0 ? " !" + Failed : "");
        }
    }
}
