/*
 * Exposes the add-in to SolidWorks through COM. Connecting creates an SwHost that receives all
 * later command and enable calls, and disconnecting tears it down. Registration writes an add-in
 * key under the 64-bit local-machine hive and a per-user startup key, and unregistration removes
 * both. A static constructor installs the assembly resolver before any other member of this class
 * runs.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NorroBex.Host;

namespace NorroBex
{
    [ComVisible(true)]
    [Guid(AddinGuid)]
    [ProgId("NorroBex.Addin")]
    public sealed class SwAddin : SolidWorks.Interop.swpublished.ISwAddin
    {
        // Sabit: her derlemede ayni kalir.
        public const string AddinGuid = "4E1C7B5A-2D3F-4A8B-9C61-7F0E2B3D5A91";
        /// <summary>
        /// Held as object and cast with 'as' at each use. While no host exists, OnCmd does nothing
        /// and OnCmdEnable returns 0.
        /// </summary>
        private object _host;

        // Çözücü ilk derleme gerekmeden önce kurulur.
        static SwAddin() { Sofa.Shared.AssemblyResolver.Install(); }

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                var host = new SwHost(this);
                _host = host;                       // once kaydet: setup basarisiz
                return host.Connect(ThisSW, Cookie); // olsa bile Disconnect bulsun
            }
            catch (Exception ex)
            {
                // Any exception from construction or Connect is shown to the user with its full
                // text, and the load is reported as failed by returning false.
                System.Windows.Forms.MessageBox.Show(
                    "SW+ could not start:\n" + ex, "SW+");
                return false;
            }
        }

        public bool DisconnectFromSW()
        {
            // Errors from Disconnect are swallowed, so the reference is still cleared and true is
            // still returned.
            try { (_host as SwHost)?.Disconnect(); }
            catch { }
            _host = null;
            // Forcing a collection and waiting for finalizers lets objects reachable only through
            // the dropped host be finalized now rather than at some later point.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }

        public void OnCmd(string id) { (_host as SwHost)?.Execute(id); }

        public int OnCmdEnable(string id) { return (_host as SwHost)?.CanExecute(id) ?? 0; }

        [ComRegisterFunction]
        public static void Register(Type t)
        {
            try
            {
                // The Registry64 view sends the machine key to the 64-bit hive even when the
                // calling process is 32-bit. Writing under HKLM needs administrator rights, and
                // any failure is only printed to the console.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var a = k.CreateSubKey(@"SOFTWARE\SolidWorks\Addins\{" + AddinGuid + "}"))
                {
                    a.SetValue(null, 1);
                    a.SetValue("Title", "SW+");
                    a.SetValue("Description", "PropertyStudio · BomCraft · SheetPro · DrawPress · DesignCheck · PackFlow · WorkTools");
                }
                using (var k = Registry.CurrentUser.CreateSubKey(
                    @"Software\SolidWorks\AddInsStartup\{" + AddinGuid + "}"))
                {
                    k.SetValue(null, 1);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SW+ kayıt hatası: " + ex.Message);
            }
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            try
            {
                // Both deletes pass false for throwOnMissingSubKey, so unregistering twice or
                // after a partial registration does not fail. Any other error is ignored.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    k.DeleteSubKey(@"SOFTWARE\SolidWorks\Addins\{" + AddinGuid + "}", false);
                Registry.CurrentUser.DeleteSubKey(
                    @"Software\SolidWorks\AddInsStartup\{" + AddinGuid + "}", false);
            }
            catch { }
        }
    }
}
