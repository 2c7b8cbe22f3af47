using System;
using System.IO;
using System.Linq;
using SolidWorks.InMemory;
using Sofa.Core.Settings;
using Sofa.Sw;

namespace NorroBex.Tests
{
    /// <summary>A test on the in-memory SolidWorks: its own temp folder, <c>SwDocs.App</c> set, and the settings
    /// root pointed into the folder; all put back afterwards.</summary>
    public abstract class InMemorySolidWorksTest : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder, so tests never see each other's files.
        /// </summary>
        protected readonly string _dir = Path.Combine(Path.GetTempPath(), "nbx-" + Guid.NewGuid().ToString("N"));
        protected readonly SwApp _app = new SwApp();
        /// <summary>
        /// Read at field initialisation, before the constructor repoints it, so Dispose can restore
        /// the value found.
        /// </summary>
        private readonly string _previousLocalRoot = SettingsLocation.LocalRoot;

        protected InMemorySolidWorksTest()
        {
            Directory.CreateDirectory(_dir);
            SwDocs.App = _app;
            SettingsLocation.LocalRoot = Path.Combine(_dir, "settings");
        }

        public void Dispose()
        {
            SwDocs.App = null;
            SettingsLocation.LocalRoot = _previousLocalRoot;
            // A failed delete is ignored, so cleanup never fails a test.
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// P("Sub", "Bolt.pdf") gives the test folder, then Sub, then Bolt.pdf.
        /// </summary>
        protected string P(params string[] parts) => Path.Combine(new[] { _dir }.Concat(parts).ToArray());
    }
}
