/*
 * Defines document-kind flags and the contract each flow block implements: identity and text keys,
 * option creation and editing, and Run.
 */
using System;
using System.Windows;

namespace NorroBex.Host
{
    /// <summary>
    /// None is its own bit (1), so Always (15) is None|Part|Assembly|Drawing, and Models (6) is
    /// Part|Assembly.
    /// </summary>
    [Flags]
    internal enum DocMask
    {
        None = 1,
        Part = 2,
        Assembly = 4,
        Drawing = 8,
        Models = 6,
        AnyDoc = 14,
        Always = 15,
    }

    internal interface IFlowBlock
    {
        string Id { get; }
        string ProductCode { get; }
        string Feature { get; }
        string TitleKey { get; }
        string DescriptionKey { get; }
        Type OptionsType { get; }
        object CreateDefaultOptions();
        bool EditOptions(object options);
        void Run(FlowContext ctx, object options);
    }
}
