/*
 * Attaches the hook's save and close handlers to the document events that match the document's
 * type, and detaches them again. Subscribe reads the type code from Doc, casts Doc to PartDoc,
 * AssemblyDoc or DrawingDoc, and keeps that typed reference in _part, _asm or _drw. It routes both
 * the save and save-as notifications to OnPreSave, the post-save notification to OnPostSave and
 * the destroy notification to OnDestroy. Unsubscribe removes the same handlers through whichever
 * typed reference is set, so it depends on the references Subscribe stored.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace NorroBex.Modules.DesignCheck
{
    internal sealed partial class DcSaveWatcher
    {
        /// <summary>Kancanın belge olaylarına bağlanan yarısı: belge türüne göre
        /// PartDoc / AssemblyDoc / DrawingDoc olayları.</summary>
        private sealed partial class Hook
        {
            /// <summary>Kaydet öncesi/sonrası ve kapanış olaylarına bağlanır; belge türü tanınmazsa false.</summary>
            public bool Subscribe()
            {
                // This is the document's own type query, returning an int that is compared with
                // swDocumentTypes_e values, not the .NET object type.
                switch (Doc.GetType())
                {
                    case (int)swDocumentTypes_e.swDocPART:
                        _part = Doc as PartDoc;
                        // If the cast fails even though the type code matched, nothing is attached
                        // and false tells the caller the document is not hooked.
                        if (_part == null) return false;
                        _part.FileSaveNotify += OnPreSave;
                        // Save As goes to the same pre-save handler as a plain save, so both paths
                        // run the same checks.
                        _part.FileSaveAsNotify2 += OnPreSave;
                        _part.FileSavePostNotify += OnPostSave;
                        _part.DestroyNotify2 += OnDestroy;
                        return true;
                    case (int)swDocumentTypes_e.swDocASSEMBLY:
                        _asm = Doc as AssemblyDoc;
                        if (_asm == null) return false;
                        _asm.FileSaveNotify += OnPreSave;
                        _asm.FileSaveAsNotify2 += OnPreSave;
                        _asm.FileSavePostNotify += OnPostSave;
                        _asm.DestroyNotify2 += OnDestroy;
                        return true;
                    case (int)swDocumentTypes_e.swDocDRAWING:
                        _drw = Doc as DrawingDoc;
                        if (_drw == null) return false;
                        _drw.FileSaveNotify += OnPreSave;
                        _drw.FileSaveAsNotify2 += OnPreSave;
                        _drw.FileSavePostNotify += OnPostSave;
                        _drw.DestroyNotify2 += OnDestroy;
                        return true;
                }
                // Any other type code attaches nothing and leaves all three typed fields null.
                return false;
            }

            /// <summary>Bağlanılan olaylardan ayrılır.</summary>
            public void Unsubscribe()
            {
                // Each typed field is cleared after its handlers are removed, so a repeated call
                // finds null and does nothing for that type.
                if (_part != null)
                {
                    _part.FileSaveNotify -= OnPreSave;
                    _part.FileSaveAsNotify2 -= OnPreSave;
                    _part.FileSavePostNotify -= OnPostSave;
                    _part.DestroyNotify2 -= OnDestroy;
                    _part = null;
                }
                if (_asm != null)
                {
                    _asm.FileSaveNotify -= OnPreSave;
                    _asm.FileSaveAsNotify2 -= OnPreSave;
                    _asm.FileSavePostNotify -= OnPostSave;
                    _asm.DestroyNotify2 -= OnDestroy;
                    _asm = null;
                }
                if (_drw != null)
                {
                    _drw.FileSaveNotify -= OnPreSave;
                    _drw.FileSaveAsNotify2 -= OnPreSave;
                    _drw.FileSavePostNotify -= OnPostSave;
                    _drw.DestroyNotify2 -= OnDestroy;
                    _drw = null;
                }
            }
        }
    }
}
