/*
 * Handles assembly load failures by first reusing an already loaded assembly with the requested
 * name, then loading a matching DLL from this assembly's directory or its lib subfolder.
 */
using System;
using System.IO;
using System.Reflection;

namespace Sofa.Shared
{
    /// <summary>Yardımcı DLL'leri yüklü derlemelerden, eklenti dizininden ve lib alt klasöründen çözer.</summary>
    internal static class AssemblyResolver
    {
        private static bool _installed;
        private static string _dir;

        public static void Install()
        {
            // The flag keeps repeated calls from subscribing the handler more than once.
            if (_installed) return;
            _installed = true;
            _dir = Path.GetDirectoryName(new Uri(typeof(AssemblyResolver).Assembly.CodeBase).LocalPath);
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var want = new AssemblyName(args.Name);
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var n = a.GetName();
                    // Names match case-insensitively; the version must match only when the request
                    // specifies one.
                    if (string.Equals(n.Name, want.Name, StringComparison.OrdinalIgnoreCase) &&
                        (want.Version == null || n.Version == want.Version))
                        return a;
                }
                foreach (var dir in new[] { _dir, Path.Combine(_dir, "lib") })
                {
                    var p = Path.Combine(dir, want.Name + ".dll");
                    if (File.Exists(p)) return Assembly.LoadFrom(p);
                }
            }
            catch { }
            // Errors and misses both return null, leaving the load failure to the runtime.
            return null;
        }
    }
}
