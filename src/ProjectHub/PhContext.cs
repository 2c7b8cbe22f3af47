/*
 * Holds the state one vault session needs: the vault, its settings, the resolved access, the user
 * name, the parent window and a passphrase prompt. Settings come from the vault unless given, and
 * access is recomputed whenever settings change. The SQL repository is opened lazily on first use;
 * reloading or saving settings discards it so the next access reconnects with the new
 * configuration. ConnectionString decrypts the stored SQL password, prompting for a passphrase
 * when needed.
 */
using System;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using EPDM.Interop.epdm;

namespace Sofa.ProjectHub
{
    internal sealed class PhContext
    {
        public IEdmVault5 Vault { get; private set; }
        public PhSettings Settings { get; set; }
        public PhAccess Access { get; set; }
        public string UserName { get; private set; }
        public int ParentWnd { get; set; }
        public string VaultName => Vault?.Name ?? "";
        /// <summary>Geçiş ifadesi penceresi.</summary>
        public Func<string> AskPassphrase { get; set; }

        public PhContext(IEdmVault5 vault, PhSettings settings = null, int parentWnd = 0)
        {
            Vault = vault;
            ParentWnd = parentWnd;
            Settings = settings ?? PhSettings.Load(new PhVaultSettings(vault));
            UserName = PhVault.UserName(vault);
            Access = PhVault.ResolveAccess(vault, Settings);
            // The prompt reads VaultName when it is called, not when the context is built.
            AskPassphrase = () => PhPassphraseDialog.Ask(VaultName);
        }

        public void ReloadSettings()
        {
            Settings = PhSettings.Load(new PhVaultSettings(Vault));
            Access = PhVault.ResolveAccess(Vault, Settings);
            ResetRepository();
        }

        public void SaveSettings(PhSettings s)
        {
            s.Save(new PhVaultSettings(Vault));
            // The stored Settings is whatever Normalize returns for s; the saved object itself is
            // not kept.
            Settings = PhSettings.Normalize(s);
            Access = PhVault.ResolveAccess(Vault, Settings);
            ResetRepository();
        }

        private PhRepository _repo;
        private bool _repoTried;
        public string RepositoryError { get; private set; }

        /// <summary>
        /// Clearing _repoTried makes the next Repository read try to connect again.
        /// </summary>
        public void ResetRepository() { _repo = null; _repoTried = false; RepositoryError = null; }

        public bool UseSql => Settings.UseSql;

        public PhRepository Repository
        {
            get
            {
                // Only one attempt is made. After a failure, or when SQL is not configured, later
                // reads return null without retrying until ResetRepository; RepositoryError is set
                // only on failure, not when SQL is unconfigured.
                if (_repoTried) return _repo;
                _repoTried = true;
                if (!Settings.Sql.IsConfigured) return null;
                try
                {
                    string cs = ConnectionString(Settings.Sql, VaultName, AskPassphrase);
                    var repo = new PhRepository(cs);
                    // _repo is assigned only after the schema check succeeds, so a schema failure
                    // leaves the repository null.
                    repo.EnsureSchema();
                    _repo = repo;
                }
                catch (Exception ex)
                {
                    RepositoryError = PhText.Error(ex);
                    Log.Error("ProjectHub SQL bağlantısı: " + PhSql.Describe(Settings.Sql), ex);
                }
                return _repo;
            }
        }

        /// <summary>
        /// With integrated security no secret is read and null is passed on. Otherwise the password
        /// is decrypted with a passphrase when one is used, or with null when it is not.
        /// </summary>
        public static string ConnectionString(PhSqlSettings sql, string vaultName, Func<string> askPassphrase)
        {
            string secret = null;
            if (!sql.IntegratedSecurity)
            {
                string passphrase = null;
                if (sql.UsesPassphrase)
                {
                    // The cached passphrase is used only if it actually decrypts the password; a
                    // missing or stale cache entry falls through to the prompt.
                    passphrase = PhSecret.MachineCache.Read(vaultName);
                    if (string.IsNullOrEmpty(passphrase) || PhSecret.Unprotect(sql.PasswordProtected, vaultName, passphrase) == null)
                    {
                        // An empty or cancelled prompt stops with "passphrase needed". A
                        // passphrase that does not decrypt stops with "passphrase wrong", and only
                        // a working one is written to the machine cache.
                        passphrase = askPassphrase != null ? askPassphrase() : null;
                        if (string.IsNullOrEmpty(passphrase))
                            throw new PhException(L.T("PH.Err.PassphraseNeeded"));
                        if (PhSecret.Unprotect(sql.PasswordProtected, vaultName, passphrase) == null)
                            throw new PhException(L.T("PH.Err.PassphraseWrong"));
                        PhSecret.MachineCache.Write(vaultName, passphrase);
                    }
                }
                // Decrypts again with the final passphrase; a null result here means the stored
                // secret itself cannot be read.
                secret = PhSecret.Unprotect(sql.PasswordProtected, vaultName, passphrase);
                if (secret == null) throw new PhException(L.T("PH.Err.SecretUnreadable"));
            }
            return PhSql.ConnectionString(sql, secret);
        }
    }
}
