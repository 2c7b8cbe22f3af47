/*
 * The first member, Active, is the default (zero) value of this type.
 */
namespace NorroBex.Modules.DrawPress
{
    internal enum DpSourceKind { Active, ActiveWithComponents, Folder, Files }
}
