/*
 * Four outcomes of comparing an item's quantity against an assembly.
 */
using SolidWorks.Interop.sldworks;

namespace NorroBex.Modules.BomCraft
{
    public enum CompareStatus
    {
        Match,
        QtyMismatch,
        MissingInAssembly,
        ExtraInAssembly
    }


}
