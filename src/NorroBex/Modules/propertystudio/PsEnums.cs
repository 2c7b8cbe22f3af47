/*
 * Where properties are gathered from, and whether a change sets or deletes.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorroBex.Modules.PropertyStudio
{
    internal enum PsSource { Active, ActiveWithComponents, TopLevel, Selected, Folder, Files, OpenDocs }

    internal enum PsChangeKind { Set, Delete }
}
