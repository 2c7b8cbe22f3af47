using System;
using System.IO;
using System.Text;
using Sofa.Core.Logging;
using Sofa.Core.Text;
using Sofa.Core.Util;

namespace Sofa.Core.Settings
{
    /// <summary>A folder of settings files, one <c>&lt;name&gt;.json</c> per settings object.</summary>
    public sealed class SettingsBackend
    {
        public SettingsBackend(string folder) { Folder = folder; }

        public string Folder { get; }

        public string PathOf(string name) => Path.Combine(Folder, TokenTemplate.SafeFileName(name) + ".json");

        /// <summary>The stored JSON, or null when there is no file yet.</summary>
        public string Read(string name)
        {
            string path = PathOf(name);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }

        /// <summary>Writes through a temporary file, so a failed write leaves the old file whole.</summary>
        public void Write(string name, string json)
        {
            Directory.CreateDirectory(Folder);
            string path = PathOf(name), tmp = path + ".tmp";
            File.WriteAllText(tmp, json ?? "", new UTF8Encoding(false));
            if (!File.Exists(path)) { File.Move(tmp, path); return; }
            try { File.Replace(tmp, path, null); }
            catch (IOException) { File.Copy(tmp, path, true); File.Delete(tmp); } // shares that cannot replace
        }
    }

    /// <summary>Where a product keeps its settings: the local folder, or a shared (team) folder chosen by the user.</summary>
    public static class SettingsLocation
    {
        private const string PointerFile = "shared-folder.txt";

        /// <summary>Root of the local settings folders; %LOCALAPPDATA% unless set.</summary>
        public static string LocalRoot { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>The local settings folder of a product (also where its shared-folder choice is kept).</summary>
        public static string DefaultFolder(string product) => Path.Combine(LocalRoot, product, "Settings");

        /// <summary>The shared folder in use, or null for the local folder.</summary>
        public static string GetSharedFolder(string product)
        {
            string pointer = Path.Combine(DefaultFolder(product), PointerFile);
            if (!File.Exists(pointer)) return null;
            string folder = File.ReadAllText(pointer, Encoding.UTF8).Trim();
            return folder.Length == 0 ? null : folder;
        }

        /// <summary>Switches to a shared folder; null (or blank) goes back to the local folder.</summary>
        public static void SetSharedFolder(string product, string folderOrNull)
        {
            string local = DefaultFolder(product), pointer = Path.Combine(local, PointerFile);
            if (string.IsNullOrWhiteSpace(folderOrNull))
            {
                if (File.Exists(pointer)) File.Delete(pointer);
                return;
            }
            Directory.CreateDirectory(local);
            File.WriteAllText(pointer, folderOrNull.Trim(), new UTF8Encoding(false));
        }

        public static SettingsBackend Resolve(string product) => new SettingsBackend(GetSharedFolder(product) ?? DefaultFolder(product));
    }

    /// <summary>Settings objects stored as JSON; profile files exported and imported by the user.</summary>
    public static class SettingsStore
    {
        /// <summary>The stored object, or a new one when there is none or it cannot be read; never null.</summary>
        public static T Load<T>(SettingsBackend backend, string name) where T : new()
        {
            try
            {
                T value = Json.Deserialize<T>(backend.Read(name));
                if (value != null) return value;
            }
            catch (Exception ex) { Log.Warn("Settings " + name + " could not be read (" + backend.PathOf(name) + "): " + ex.Message); }
            return new T();
        }

        public static void Save(SettingsBackend backend, string name, object value) => backend.Write(name, Json.SerializeIndented(value));

        public static T Import<T>(string jsonFile)
        {
            T value = Json.Deserialize<T>(File.ReadAllText(jsonFile, Encoding.UTF8));
            if (value == null) throw new FormatException("No settings in " + jsonFile);
            return value;
        }

        public static void Export(object value, string jsonFile)
            => File.WriteAllText(jsonFile, Json.SerializeIndented(value), new UTF8Encoding(false));
    }
}
