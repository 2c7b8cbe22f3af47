/*
 * SheetMetal is listed first, so it is the zero default value.
 */
namespace NorroBex.Modules.SheetPro
{
    internal enum SpScanFilter
    {
        /// <summary>板金件。</summary>
        SheetMetal,
        /// <summary>結構件。</summary>
        Weldment,
        /// <summary>不限零件類型。</summary>
        AnyPart,
    }
}
