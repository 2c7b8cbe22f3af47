/*
 * Lists a file's neighbours in the PDM reference tree: the files it uses (children), the files
 * that use it (parents), and those parents that are drawings.
 */
using System.Collections.Generic;
using System.Linq;

namespace Sofa.Pdm
{
    /// <summary>File references — where-used / uses, as PDM tracks them.</summary>
    internal static class PdmRefs
    {
        public static List<EPDM.Interop.epdm.IEdmReference5> Children(EPDM.Interop.epdm.IEdmFile5 file,
            int folderId, int version = 0)
        {
            var list = new List<EPDM.Interop.epdm.IEdmReference5>();
            var tree = file.GetReferenceTree(folderId, version);
            string name = "";
            EPDM.Interop.epdm.IEdmPos5 pos;
            try
            {
                // The newer child-position call is tried first; if the tree doesn't support it,
                // the older call with the same flags and version is used.
                pos = ((EPDM.Interop.epdm.IEdmReference10)tree).GetFirstChildPosition2(ref name, true, true, 1, version);
            }
            catch { pos = tree.GetFirstChildPosition(ref name, true, true, version); }
            while (!pos.IsNull) list.Add(tree.GetNextChild(pos));
            return list;
        }

        public static List<EPDM.Interop.epdm.IEdmReference5> Parents(EPDM.Interop.epdm.IEdmFile5 file, int folderId)
        {
            var list = new List<EPDM.Interop.epdm.IEdmReference5>();
            // Parents are read from the tree at version 0 only.
            var tree = file.GetReferenceTree(folderId, 0);
            var pos = tree.GetFirstParentPosition(0, false);
            while (!pos.IsNull) list.Add(tree.GetNextParent(pos));
            return list;
        }

        /// <summary>Drawings that reference the file.</summary>
        public static List<EPDM.Interop.epdm.IEdmReference5> Drawings(EPDM.Interop.epdm.IEdmFile5 file, int folderId)
        {
            return Parents(file, folderId)
                .Where(r => (r.Name ?? "").EndsWith(".slddrw", System.StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
