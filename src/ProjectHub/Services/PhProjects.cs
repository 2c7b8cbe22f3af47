/*
 * Lists and loads projects, which are vault folders whose card values PhCard reads. It also
 * resolves a project folder by path and creates it when missing, checks the ProjectHub license,
 * and turns exceptions into text for the user. List takes the project root from the settings, uses
 * the vault root when none is set, and keeps only folders that have at least one non-empty card
 * value. Refresh re-reads one folder through Load and merges the result into a clone, so the
 * caller's object is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>Projeler: proje kökünün alt klasörleri, değerleri klasör kartından.</summary>
    internal static class PhProjects
    {
        /// <summary>Kartında en az bir alan dolu olan klasörler, görünen ada göre sıralı.</summary>
        public static List<PhProject> List(PhContext ctx)
        {
            // A ProjectRoot given relative to the vault root is made full by PhVault.ToFull before
            // the lookup; a blank setting means the vault root itself.
            var root = string.IsNullOrWhiteSpace(ctx.Settings.ProjectRoot)
                ? ctx.Vault.RootFolder : PhVault.FolderFromPath(ctx.Vault, PhVault.ToFull(ctx.Vault, ctx.Settings.ProjectRoot));
            // A configured root that does not exist in the vault gives an empty list, not an
            // exception.
            if (root == null) return new List<PhProject>();
            // Only direct subfolders of the root are candidates; a folder whose card values are
            // all null or empty is dropped.
            return PdmFolders.SubFolders(root)
                .Select(f => PhCard.Read(ctx.Vault, ctx.Settings, f))
                .Where(p => p.Values.Values.Any(v => !string.IsNullOrEmpty(v)))
                .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static PhProject Load(PhContext ctx, int folderId)
        {
            // Null when no folder has this id, so Load then returns null instead of a card.
            var folder = PdmVault.Folder(ctx.Vault, folderId);
            return folder == null ? null : PhCard.Read(ctx.Vault, ctx.Settings, folder);
        }

        /// <summary>Kartı yeniden okur ve projenin bir kopyasına birleştirir.</summary>
        public static PhProject Refresh(PhContext ctx, PhProject p)
        {
            var card = Load(ctx, p.FolderId);
            // When the folder can no longer be found, the unchanged project is returned rather
            // than null.
            if (card == null) return p;
            var fresh = p.Clone();
            PhProject.Merge(fresh, card);
            return fresh;
        }
    }

    /// <summary>Proje klasörleri kasada: yol yoksa kökten itibaren oluşturulur.</summary>
    internal static class PhPublisher
    {
        public static IEdmFolder5 EnsureFolder(IEdmVault5 v, string path, int hwnd)
        {
            var existing = PhVault.FolderFromPath(v, path);
            if (existing != null) return existing;
            // The root has no trailing separator, so the remainder passed to EnsurePath starts
            // with one; e.g. root "C:\Vault" and path "C:\Vault\P1\A" give "\P1\A".
            var root = v.RootFolderPath.TrimEnd('\\', '/');
            // A path outside the vault root cannot be created and raises a PhException with a
            // localized message naming the path.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new PhException(L.F("PH.Warn.FolderMissing", path));
            return PdmFolders.EnsurePath(v.RootFolder, path.Substring(root.Length), hwnd);
        }
    }

    internal sealed class PhLicenseStatus
    {
        public bool Enabled { get; set; }
        public Sofa.Core.Licensing.LicenseState State { get; set; }
        public string Message { get; set; }
    }

    /// <summary>ProjectHub lisansı: diğer modüllerle aynı lisans yöneticisi (anahtar yoksa kapalı).</summary>
    internal static class PhLicense
    {
        public const string ProductCode = "PROJECTHUB";

        public static PhLicenseStatus Check(IEdmVault5 vault, string version)
        {
            var lic = new Sofa.Core.Licensing.LicenseManager();
            bool on = lic.IsEnabled(ProductCode);
            Log.Info("ProjectHub " + version + " lisans: " + lic.State + " (" + vault?.Name + ")");
            return new PhLicenseStatus
            {
                Enabled = on,
                State = lic.State,
                Message = on ? "" : L.F("License.Gate.NotIncluded", "ProjectHub"),
            };
        }
    }

    internal static class PhText
    {
        public static void Register(System.Reflection.Assembly asm, string baseName) { L.Register(asm, baseName); }

        /// <summary>Kullanıcıya gösterilecek hata metni (PDM hata kodları adıyla).</summary>
        public static string Error(Exception ex)
        {
            // PhException messages are already meant for the user; any other exception is turned
            // into text by PdmVault.Describe.
            return ex is PhException ? ex.Message : PdmVault.Describe(ex);
        }
    }
}
