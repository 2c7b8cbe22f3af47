/*
 * Recovers an SQL password stored as Base64 of salt, IV and AES ciphertext, with the key derived
 * by PBKDF2 from a passphrase joined to the vault name. Per-vault passphrases are kept on this
 * computer in files protected by DPAPI for the current Windows user. PhPassphraseDialog prompts
 * for a passphrase. PhRepository creates the two ProjectHub tables over an SQL Server connection
 * string.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;

namespace Sofa.ProjectHub
{
    /// <summary>SQL parolası: geçiş ifadesi + kasa adından türetilen anahtarla AES ile korunur
    /// (Base64: tuz 16 bayt | IV 16 bayt | şifreli metin).</summary>
    internal static class PhSecret
    {
        /// <summary>Korunmuş parolayı açar; ifade yanlışsa ya da metin bozuksa null.</summary>
        public static string Unprotect(string protectedText, string vaultName, string passphrase)
        {
            if (string.IsNullOrEmpty(protectedText)) return null;
            try
            {
                var data = Convert.FromBase64String(protectedText);
                // The first 32 bytes are salt and IV, so data no longer than that holds no
                // ciphertext.
                if (data.Length <= 32) return null;
                // The salt is bytes 0 to 15, and a null passphrase or vault name counts as empty;
                // e.g. passphrase "pw" and vault "V" derive from the text "pw|V". The same
                // passphrase with another vault name therefore gives another key.
                using (var kdf = new Rfc2898DeriveBytes((passphrase ?? "") + "|" + (vaultName ?? ""), Sub(data, 0, 16), 10000))
                using (var aes = Aes.Create())
                {
                    // 32 bytes make an AES-256 key.
                    aes.Key = kdf.GetBytes(32);
                    aes.IV = Sub(data, 16, 16);
                    using (var dec = aes.CreateDecryptor())
                    {
                        // The ciphertext is everything after byte 32; a wrong key normally shows
                        // up as a padding error, which is a CryptographicException handled below.
                        var plain = dec.TransformFinalBlock(data, 32, data.Length - 32);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (FormatException) { return null; }
            catch (CryptographicException) { return null; }
        }

        /// <summary>
        /// Copies length bytes from start into a new array; the 32-byte check in Unprotect keeps
        /// the salt and IV ranges inside the data.
        /// </summary>
        private static byte[] Sub(byte[] a, int start, int length)
        {
            var r = new byte[length];
            Buffer.BlockCopy(a, start, r, 0, length);
            return r;
        }

        /// <summary>Bu bilgisayarda, kullanıcıya özel (DPAPI) saklanan geçiş ifadeleri.</summary>
        internal static class MachineCache
        {
            /// <summary>
            /// One file per vault under the local application data folder, with the vault name made
            /// file-name safe; a null vault name is treated as empty.
            /// </summary>
            private static string PathOf(string vaultName)
                => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "NorroBex", "ProjectHub", TokenTemplate.SafeFileName(vaultName ?? "") + ".key");

            public static string Read(string vaultName)
            {
                try
                {
                    var p = PathOf(vaultName);
                    if (!File.Exists(p)) return null;
                    // CurrentUser scope means only the same Windows user can unprotect the file; a
                    // missing file or any failure returns null.
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p), null, DataProtectionScope.CurrentUser));
                }
                catch { return null; }
            }

            public static void Write(string vaultName, string passphrase)
            {
                var p = PathOf(vaultName);
                // Creates the folder chain on first use; an existing key file is overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, ProtectedData.Protect(Encoding.UTF8.GetBytes(passphrase ?? ""), null, DataProtectionScope.CurrentUser));
            }
        }
    }

    /// <summary>Geçiş ifadesini soran küçük form.</summary>
    internal static class PhPassphraseDialog
    {
        public static string Ask(string vaultName)
        {
            // Starts with an empty text; the result is whatever FormDialog.Input returns.
            return FormDialog.Input("ProjectHub — " + vaultName, L.T("PH.Sw.Passphrase"), "");
        }
    }

    /// <summary>ProjectHub SQL deposu (SQL Server).</summary>
    internal sealed class PhRepository
    {
        private readonly string _cs;

        public PhRepository(string connectionString) { _cs = connectionString; }

        /// <summary>Bağlantıyı açar, eksik tabloları oluşturur.</summary>
        public void EnsureSchema()
        {
            // Opens a new connection for each call; the using blocks close it.
            using (var cn = new SqlConnection(_cs))
            using (var cmd = cn.CreateCommand())
            {
                cn.Open();
                // Both CREATE statements are guarded by OBJECT_ID, so running this again leaves
                // existing tables and data alone. Values are unique per project and key, and
                // deleting a project row deletes its values by cascade.
                cmd.CommandText =
                    "IF OBJECT_ID(N'dbo.PH_Project') IS NULL CREATE TABLE dbo.PH_Project (" +
                    " Id INT IDENTITY(1,1) PRIMARY KEY, VaultName NVARCHAR(200) NOT NULL, FolderId INT NOT NULL," +
                    " FolderPath NVARCHAR(1000) NULL, MainAssemblyFileId INT NULL, MainAssemblyPath NVARCHAR(1000) NULL," +
                    " CreatedBy NVARCHAR(200) NULL, CreatedAt DATETIME2 NULL, LastScanAt DATETIME2 NULL," +
                    " CONSTRAINT UQ_PH_Project UNIQUE (VaultName, FolderId));" +
                    "IF OBJECT_ID(N'dbo.PH_ProjectValue') IS NULL CREATE TABLE dbo.PH_ProjectValue (" +
                    " ProjectId INT NOT NULL REFERENCES dbo.PH_Project(Id) ON DELETE CASCADE, [Key] NVARCHAR(100) NOT NULL," +
                    " Value NVARCHAR(MAX) NULL, PRIMARY KEY (ProjectId, [Key]));";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
