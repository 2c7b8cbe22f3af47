/*
 * Builds a bill-of-materials tree for a project's main assembly by walking the vault's reference
 * tree, and marks each file with its state, versions, configured variables, drawings and output
 * files. Build resolves the main assembly and starts Walk, which takes each reference's file data
 * from GetFacts and then recurses into assembly children. GetFacts reads each file once and keeps
 * it in _facts, while Walk keeps each assembly's merged child list in _children. Every occurrence
 * in the tree gets its own cloned nodes, so quantity and configuration can differ per place.
 * Output files are matched in FindOutput, by parent references, by candidate path or by both,
 * depending on the configured match mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using EPDM.Interop.epdm;
using Sofa.Core;
using Sofa.Core.Localization;
namespace Sofa.ProjectHub
{
    /// <summary>
    /// Both caches live as long as the instance, so a second Build on the same scanner reuses
    /// everything the first one read.
    /// </summary>
    internal sealed class PhBomScanner
    {
        private readonly IEdmVault5 _vault;
        private readonly PhSettings _s;
		private readonly PhProject _project;
        /// <summary>
        /// _progress gets a file name each time a file's facts are read for the first time, and
        /// _check runs once per reference visited in Walk. A null from the caller becomes an empty
        /// delegate, so neither needs a null check.
        /// </summary>
        private readonly Action<string> _progress;
        private readonly Action _check;

        /// <summary>
        /// When false, no outputs are matched, and parents are read only for the drawing lookup.
        /// </summary>
        private readonly bool _withOutputs;

        /// <summary>
        /// Copied once in the constructor; FindOutput runs once per format for which a file is a
        /// source.
        /// </summary>
        private readonly List<PhOutputFormat> _formats;

        /// <summary>Erster Blick: Daten, keine Verweise. Eine Datei joint die Struktur mehrfach.</summary>
        private readonly Dictionary<int, PhBomNode> _facts = new Dictionary<int, PhBomNode>();
        /// <summary>
        /// Per assembly file id, the merged and sorted child list from its first expansion, reused
        /// for every later occurrence of that assembly.
        /// </summary>
        private readonly Dictionary<int, List<PhBomNode>> _children = new Dictionary<int, List<PhBomNode>>();
		
        public PhBomScanner(IEdmVault5 vault, PhSettings settings, PhProject project,
            Action<string> progress = null, Action check = null, bool withOutputs = true)
        {
            _vault = vault;
            _s = settings;
			_project = project;
            _progress = progress ?? delegate { };
            _check = check ?? delegate { };
            _withOutputs = withOutputs;
            _formats = settings.ActiveFormats.ToList();
        }

        /// <summary>
        /// Counts distinct files whose facts were read, drawings included, not occurrences in the
        /// tree.
        /// </summary>
        public int FileCount { get { return _facts.Count; } }

        public PhBomNode Build()
        {
            // A project without a main assembly path cannot be scanned; the same exception type is
            // thrown when the path is not found in the vault.
            if (string.IsNullOrEmpty(_project?.MainAssemblyPath))
                throw new PhException(L.T("PH.Err.NoMainAssembly"));

            IEdmFolder5 folder;
            IEdmFile5 file = PhVault.FileFromPath(_vault, _project.MainAssemblyPath, out folder);
            if (file == null)
                throw new PhException(L.F("PH.Err.MainAssemblyMissing", _project.MainAssemblyPath));

            IEdmReference5 topRef = file.GetReferenceTree(folder.ID, 0);
            // The root is walked with isTop true, which pins its quantity to 1, and with an empty
            // ancestor set.
            return Walk(topRef, true, new HashSet<int>());
        }

        private PhBomNode Walk(IEdmReference5 reference, bool isTop, HashSet<int> ancestors)
        {
            _check();

            // The cached facts are cloned, so the per-occurrence Quantity, Configuration and
            // Children set below never change the cached node.
            PhBomNode node = CloneFacts(GetFacts(reference, true));
            // A non-top reference with RefCount 3 gets quantity 3; a count of 0, or a reference
            // without IEdmReference7, gives 1.
            node.Quantity = isTop ? 1 : (reference is IEdmReference7 r7 ? Math.Max(1, r7.RefCount) : 1);
            // If the reference is not an IEdmReference10, the cast throws and the configuration
            // becomes empty.
            try { node.Configuration = ((IEdmReference10)reference).RefConfiguration; } catch { node.Configuration = ""; }

            // Only assemblies are expanded. If the file id is already in the ancestor set, the
            // reference is cyclic and the node is returned without children, which stops endless
            // recursion.
            if (node.Kind != PhFileKind.Assembly || !ancestors.Add(node.FileId))
                return node;

            List<PhBomNode> children;
            if (!_children.TryGetValue(node.FileId, out children))
            {
                children = new List<PhBomNode>();
                string projectName = "";
                IEdmPos5 pos;
                // Falls back to the older child enumeration when the newer interface is not
                // available.
                try { pos = ((IEdmReference10)reference).GetFirstChildPosition2(ref projectName, isTop, true, 1, 0); }
                catch { pos = reference.GetFirstChildPosition(ref projectName, isTop, true, 0); }

                while (!pos.IsNull)
                {
                    IEdmReference5 child = reference.GetNextChild(pos);
                    // References with no valid file id are skipped.
                    if (child != null && child.FileID > 0)
                        children.Add(Walk(child, false, ancestors));
                }
                // Children with the same file and configuration merge into one node whose quantity
                // is the sum: two references to one part in configuration "A" with counts 2 and 1
                // give a single node with quantity 3. Assemblies sort before other kinds, then by
                // name ignoring case.
                children = children.GroupBy(c => c.FileId + "|" + c.Configuration)
                                   .Select(g => { PhBomNode f = g.First(); if (g.Count() > 1) f.Quantity = g.Sum(x => x.Quantity); return f; })
                                   .OrderBy(c => c.Kind != PhFileKind.Assembly ? 1 : 0).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                                   .ToList();
                _children[node.FileId] = children;
            }
            // Each occurrence gets its own deep copy of the cached children, added after any
            // drawings already copied from the facts.
            node.Children.AddRange(children.Select(CloneTree));
            // Removing the id once the subtree is done lets the same assembly appear again under a
            // sibling without being taken for a cycle.
            ancestors.Remove(node.FileId);
            return node;
        }

        private PhBomNode GetFacts(IEdmReference5 reference, bool withDrawings)
        {
            PhBomNode cached;
            // A cached node is returned as is, whatever withDrawings is, so each file is read and
            // reported to _progress only once.
            if (_facts.TryGetValue(reference.FileID, out cached))
                return cached;

            IEdmFile5 file = reference.File;
            string path = reference.FoundPath;
            _progress(Path.GetFileName(path));

            PhBomNode node = new PhBomNode
            {
                FileId = reference.FileID, FolderId = reference.FolderID,
                Name = Path.GetFileName(path), Path = path,
                Kind = PhBomNode.KindOf(path),
                State = PhVault.StateName(file),
                CheckedOutBy = PhVault.LockedBy(file),
                InProject = PhOutputRules.IsInFolder(path, _project.FolderPath),
            };
            // Failures reading revision or version are ignored, and those fields keep their
            // defaults.
            try { node.Revision = file.CurrentRevision; } catch { }
            try { node.Version = file.CurrentVersion; } catch { }
            // Cache before reading variables: a component can appear twice in the structure.
            _facts[node.FileId] = node;

            // This must follow the version and revision reads, since it uses node.Version and
            // node.Revision.
            ReadVersionDates(file, node);

            ReadVariables(file, node);

            List<IEdmReference5> parents = null;
            // Parents are read only when outputs or drawings need them; otherwise the list stays
            // null.
            if (_withOutputs || withDrawings)
                parents = Parents(reference);

            // Every format for which this file is a source adds exactly one entry, which can be a
            // Missing entry.
            if (_withOutputs)
                foreach (PhOutputFormat f in _formats)
                    if (PhOutputRules.IsSource(f, path))
                        node.Outputs.Add(FindOutput(node, f, parents));

            // Drawing next to the component.
            if (withDrawings && node.Kind != PhFileKind.Drawing)
            {
                string stem = Path.GetFileNameWithoutExtension(path);
                // Drawings among the parents are kept once per file id. Those whose name without
                // extension matches the component's name come first, then the rest by path; for
                // part "bracket", "bracket.slddrw" precedes "assy.slddrw". Drawings are read with
                // withDrawings false, so they are not searched for drawings of their own.
                foreach (IEdmReference5 p in parents
                    .Where(p => PhBomNode.KindOf(p.FoundPath) == PhFileKind.Drawing)
                    .GroupBy(p => p.FileID).Select(g => g.First())
                    .OrderByDescending(p => string.Equals(Path.GetFileNameWithoutExtension(p.FoundPath), stem, StringComparison.OrdinalIgnoreCase))
                    .ThenBy(p => p.FoundPath, StringComparer.CurrentCultureIgnoreCase))
                    node.Children.Add(GetFacts(p, false));
            }
            return node;
        }

        /// <summary>
        /// All direct parents of a file. Used for both: to match linked outputs
        /// and to find the drawing next to the file.
        /// </summary>
        private static List<IEdmReference5> Parents(IEdmReference5 reference)
        {
            List<IEdmReference5> result = new List<IEdmReference5>();
            try
            {
                // Uses the IEdmReference7 parent enumeration when available. Any exception ends
                // the loop and returns the parents collected so far.
                IEdmPos5 pos = reference is IEdmReference7 r7
                    ? r7.GetFirstParentPosition2(0, false, 1)
                    : reference.GetFirstParentPosition(0, false);
                while (!pos.IsNull)
                {
                    IEdmReference5 p = reference.GetNextParent(pos);
                    if (p != null && p.FileID > 0) result.Add(p);
                }
            }
            catch { }
            return result;
        }

        /// <summary>Does an output belong to the source in hand, and which one.</summary>
        private PhOutputInfo FindOutput(PhBomNode source, PhOutputFormat f, List<IEdmReference5> parents)
        {
            // The mode decides which sources of candidates are used: linked parents are skipped in
            // NameOnly, and the path search is skipped in ReferenceOnly.
            PhOutputMatch mode = _s.OutputMatchEnum;

            // The linked candidates, keyed implicitly by position: each knows its own
            // info, so nothing has to search the node for "the one with this date".
            List<(PhOutputCandidate Cand, PhOutputInfo Info)> linked = new List<(PhOutputCandidate, PhOutputInfo)>();
            if (mode != PhOutputMatch.NameOnly)
                foreach (IEdmReference5 p in parents
                    .Where(p => PhOutputRules.MatchesExtension(f, p.FoundPath))
                    .GroupBy(p => p.FileID).Select(g => g.First()))
                {
                    PhOutputInfo info = Describe(f, p.File, p.FolderID, p.FoundPath, true);
                    // Records which source version the output was built from, read from the
                    // output's own references.
                    info.SourceVersion = LinkedSourceVersion(p.File, p.FolderID, source.FileId);
                    linked.Add((new PhOutputCandidate
                    {
                        Linked = true,
                        SourceVersionRef = info.SourceVersion,
                        OutputDate = info.Date,
                    }, info));
                }

            // By name: the fallback, and the whole answer in NameOnly. Stops at the
            // first file that exists.
            (PhOutputCandidate Cand, PhOutputInfo Info)? byName = null;
            // The path search runs in NameOnly, or in the other non-ReferenceOnly modes only when
            // no linked output was found.
            if (mode != PhOutputMatch.ReferenceOnly &&
                (linked.Count == 0 || mode == PhOutputMatch.NameOnly))
            {
                foreach (string candidate in PhOutputRules.CandidatePaths(_project, f, source.Path))
                {
                    IEdmFile5 file = PhVault.FileFromPath(_vault, candidate, out IEdmFolder5 folder);
                    if (file != null)
                    {
                        PhOutputInfo info = Describe(f, file, folder.ID, candidate, false);
                        byName = (new PhOutputCandidate
                        {
                            Linked = false,
                            OutputDate = info.Date,
                        }, info);
                        break;
                    }
                }
            }

            // Returns null when no candidate qualifies, which becomes a Missing entry.
            PhOutputCandidate chosen = PhOutputRules.Choose(
                mode,
                linked.Select(x => x.Cand),
                byName.HasValue ? byName.Value.Cand : null);

            if (chosen == null)
                return new PhOutputInfo { Format = f.Name, State = PhOutputState.Missing };

            // Matching by identity, not by value: there can be two candidates with the
            // same output date.
            PhOutputInfo result = chosen.Linked
                ? linked.First(x => (object)x.Cand == chosen).Info
                : byName.Value.Info;
            // The state comes from comparing the chosen output with the source's version and
            // version date, allowing the configured tolerance in seconds.
            result.State = PhOutputRules.Evaluate(
                chosen, source.Version, source.VersionDate, _s.StaleToleranceSeconds);
            return result;
        }

        /// <summary>Version and date of an output file, marked with its format.</summary>
        private static PhOutputInfo Describe(PhOutputFormat f, IEdmFile5 file, int folderId, string path, bool linked)
        {
            PhOutputInfo info = new PhOutputInfo
            {
                Format = f.Name, Linked = linked,
                FileId = file.ID, FolderId = folderId, Path = path,
                CheckedOutBy = PhVault.LockedBy(file),
            };
            // If CurrentVersion throws, Version keeps its default, and the date is looked up for
            // that value.
            try { info.Version = file.CurrentVersion; } catch { }
            info.Date = PhVault.VersionDate(file, info.Version);
            return info;
        }

        /// <summary>
        /// Which version of the source is stored in the structure of the output.
        /// Read from the reference tree of the output.
        /// </summary>
        private static int LinkedSourceVersion(IEdmFile5 output, int folderId, int sourceFileId)
        {
            try
            {
                // Only the output's direct children are searched for the source file.
                IEdmReference5 tree = output.GetReferenceTree(folderId, 0);
                string projectName = "";
                IEdmPos5 pos = tree.GetFirstChildPosition(ref projectName, true, false, 0);
                while (!pos.IsNull)
                {
                    IEdmReference5 child = tree.GetNextChild(pos);
                    if (child != null && child.FileID == sourceFileId)
                        return child.VersionRef;
                }
            }
            catch { }
            // Returns 0 when the source is not a direct child or the tree cannot be read.
            return 0;
        }

        /// <summary>
        /// Date of the current version and, if the file has a revision, the date
        /// of its latest revision.
        /// </summary>
        private static void ReadVersionDates(IEdmFile5 file, PhBomNode node)
        {
            // Files without a positive version get no version or revision date.
            if (node.Version <= 0) return;
            node.VersionDate = PhVault.VersionDate(file, node.Version);
            if (string.IsNullOrEmpty(node.Revision)) return;
            try
            {
                var e = (IEdmEnumeratorVersion5)file;
                IEdmRevision5 revision = null;
                IEdmPos5 pos = e.GetFirstRevisionPosition();
                while (!pos.IsNull)
                {
                    IEdmRevision5 r = e.GetNextRevision(pos);
                    // The revision with the highest version number wins; on a tie the later one in
                    // the enumeration replaces the earlier.
                    if (revision == null || r.VersionNo >= revision.VersionNo) revision = r;
                }
                if (revision != null)
                    node.RevisionDate = revision.Time is DateTime t ? (DateTime?)t : null;
            }
            catch { }
        }

        /// <summary>Reads the configured variables from the file. Dates are
        /// written in the short date format, everything else as a string.</summary>
        private void ReadVariables(IEdmFile5 file, PhBomNode node)
        {
            // Variable names from the BOM columns, with blank ones dropped and duplicates removed
            // ignoring case. The vault is queried with the trimmed name, but the value is stored
            // under the name as written.
            List<string> names = _s.BomColumns.Select(c => c.Variable)
                .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0 || node.Kind == PhFileKind.Other) return;

            IEdmEnumeratorVariable8 v = null;
            try
            {
                v = (IEdmEnumeratorVariable8)file.GetEnumeratorVariable("");
                // Configurations are tried in order, falling back to two default names when none
                // are set.
                List<string> configs = _s.ConfigFallbacks.Count > 0
                    ? _s.ConfigFallbacks : new List<string> { "@", "" };
                foreach (string name in names)
                    foreach (string cfg in configs)
                    {
                        if (v.GetVarFromDb(name.Trim(), cfg ?? "", out object value))
                        {
                            // An empty value does not count, so the next configuration is tried.
                            if (value == null || string.IsNullOrEmpty(Convert.ToString(value))) continue;
                            node.Values[name] = value is DateTime dt
                                ? dt.ToString("d", L.Culture)
                                : Convert.ToString(value, L.Culture);
                            // The first non-empty value wins, and the loop moves to the next
                            // variable. Any exception stops all remaining variables, and the
                            // finally block closes the enumerator without saving.
                            break;
                        }
                    }
            }
            catch { }
            finally { try { v?.CloseFile(false); } catch { } }
        }

        /// <summary>
        /// Copies the file data into a new node. Values and Outputs are assigned, not duplicated,
        /// so every occurrence shares them. Children is a new list of the same drawing nodes, and
        /// Quantity and Configuration are left for the caller to set.
        /// </summary>
        private static PhBomNode CloneFacts(PhBomNode f) =>
            new PhBomNode
            {
                FileId = f.FileId, FolderId = f.FolderId, Name = f.Name, Path = f.Path, Kind = f.Kind,
                State = f.State, Revision = f.Revision, RevisionDate = f.RevisionDate, Version = f.Version,
                VersionDate = f.VersionDate, CheckedOutBy = f.CheckedOutBy, InProject = f.InProject,
                Values = f.Values, Outputs = f.Outputs, Children = new List<PhBomNode>(f.Children),
            };

        /// <summary>
        /// Deep-copies a subtree, keeping each node's quantity and configuration, so the cached
        /// child lists in _children are never attached to the tree themselves.
        /// </summary>
        private static PhBomNode CloneTree(PhBomNode n)
        {
            PhBomNode c = CloneFacts(n);
            c.Quantity = n.Quantity;
            c.Configuration = n.Configuration;
            c.Children = n.Children.Select(CloneTree).ToList();
            return c;
        }
    }
}
