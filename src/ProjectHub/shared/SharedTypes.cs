/*
 * Declares shared enums for project-hub fields, files, outputs, permissions, roles and sources, an
 * interface for reading and editing a document's named properties by scope, and a list of export
 * formats. None of it holds state or logic.
 */
using System;
using System.Collections.Generic;

namespace Sofa.ProjectHub {

    internal enum PhFieldKind { Text, Multiline, Date, User, List }

    internal enum PhFileKind { Assembly, Part, Drawing, Other }

    internal enum PhOutputMatch { ReferenceThenName, ReferenceOnly, NameOnly }

    internal enum PhOutputState { NotApplicable, Missing, Current, Stale }

    internal enum PhPermissionLevel { None, View, Work, Admin }

    internal enum PhProjectSource { Auto, Sql, Vault }

    internal enum PhRole { None, Viewer, Designer, ProjectManager, Admin }

    internal enum PhRoleSource { VaultAdmin, User, Group, Default }

}

namespace Sofa.Sw {

    /// <summary>
    /// Set and Delete report success as a bool, while Save returns failure text through error.
    /// Set's type defaults to null when omitted.
    /// </summary>
    internal interface IPropDocument : IDisposable {
        string Path { get; }
        bool IsReadOnly { get; }
        List<PropScope> Scopes(bool includeConfigs, bool includeCutLists);
        List<PropValue> Read(PropScope scope);
        bool Set(PropScope scope, string name, string value, int? type = null);
        bool Delete(PropScope scope, string name);
        bool Save(out string error);
    }

    internal enum SwExportFormat {
        Pdf, Dxf, Dwg, Step, Iges, ParasolidText, ParasolidBinary,
        Stl, ThreeMf, Pdf3D, EDrawings, Jpg, Png, Tif
    }

}
