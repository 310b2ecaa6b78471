/*
 * Handles the elevated side of scheduling. The normal instance relaunches its own executable with
 * the runas verb and waits for its exit code. The elevated instance runs GorevAyarla and writes
 * its message to gorev_sonuc.txt, which SonucOku reads back. GorevAyarla grants folder
 * permissions, tries to give SQL rights when Windows authentication is used, and then syncs the
 * scheduled tasks. Yazilabilir tests by an actual write whether the folder and settings file can
 * be changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace ZalleBex
{
    internal static class Yonetici
    {
        static string SonucDosyasi
        {
            get { return Path.Combine(Ayarlar.Klasor, "gorev_sonuc.txt"); }
        }

        /// <summary>Gerçek yazma denemesi (izin bayraği ACL yanıltabiliyordu).</summary>
        public static bool Yazilabilir()
        {
            try
            {
                Directory.CreateDirectory(Ayarlar.Klasor);
                string s = Path.Combine(Ayarlar.Klasor, ".yazma_testi");
                // Writes and deletes a probe file, then opens the settings file for read/write. A
                // denial that a permission check alone could miss surfaces here as an exception,
                // which means not writable.
                File.WriteAllText(s, "x");
                File.Delete(s);
                if (File.Exists(Ayarlar.Dosya))
                    using (File.Open(Ayarlar.Dosya, FileMode.Open, FileAccess.ReadWrite)) { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Bakim veya zamanlanmis gorev icin klasoru ve ayar dosyasini acar.</summary>
        public static void Hazirla()
        {
            Directory.CreateDirectory(Ayarlar.Klasor);
            var di = new DirectoryInfo(Ayarlar.Klasor);
            // Grants the current user Modify on the folder, inherited by subfolders and files, so
            // files created by this elevated run stay editable by that account.
            SecurityIdentifier kullanici = WindowsIdentity.GetCurrent().User;
            DirectorySecurity guvenlik = di.GetAccessControl();
            guvenlik.AddAccessRule(new FileSystemAccessRule(kullanici,
                FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            di.SetAccessControl(guvenlik);

            // Existing files also get an explicit Modify rule, since they may not inherit from the
            // folder. A failure on one file is ignored and the loop continues.
            foreach (string dosya in Directory.GetFiles(Ayarlar.Klasor))
            {
                try
                {
                    FileSecurity f = File.GetAccessControl(dosya);
                    f.AddAccessRule(new FileSystemAccessRule(kullanici,
                        FileSystemRights.Modify, AccessControlType.Allow));
                    File.SetAccessControl(dosya, f);
                }
                catch { }
            }
            Motor.GeciciKlasor();
        }

        /// <summary>Yönetici olarak arka plan işlemi çalıştırır; bitince çıkış koduyla döner.</summary>
        public static int Calistir(string arg)
        {
            try
            {
                // Deletes the old result file first, so SonucOku cannot report a previous run's
                // message.
                if (File.Exists(SonucDosyasi))
                    File.Delete(SonucDosyasi);
            }
            catch { }

            var psi = new ProcessStartInfo(Application.ExecutablePath, arg);
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            try
            {
                using (var p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Start throws Win32Exception when elevation is refused, for example when the UAC
                // prompt is cancelled. The -1 keeps this case apart from the child's 0 or 1.
                return -1; // Yönetici izni reddedildi.
            }
        }

        public static string SonucOku()
        {
            try
            {
                return File.ReadAllText(SonucDosyasi, Encoding.UTF8).Trim();
            }
            catch
            {
                // Returned when the elevated run left no readable result file.
                return "Sonuç okunamadı.";
            }
        }

        public static int GorevAyarla()
        {
            string sonuc;
            int kod = 0;
            try
            {
                Hazirla();
                Ayarlar a = Ayarlar.Yukle();
                string not = "";
                if (a.SqlWindows && a.TumDbler().Count > 0)
                {
                    // A SQL permission failure is not fatal: the tasks are still synced and a
                    // warning is appended after OK.
                    try { Sql.SystemYetkisiVer(Sql.Baglanti(a)); }
                    catch (Exception hata)
                    {
                        not = "\r\n\r\nUYARI: Otomatik görev için SQL yetkisi verilemedi; 'SQL kullanıcısı' seçeneğini kullanın.\r\n(" + hata.Message + ")";
                    }
                }
                Gorev.Senkronize(a);
                sonuc = "OK" + not;
            }
            catch (Exception ex)
            {
                sonuc = ex.Message;
                kod = 1;
            }
            try
            {
                // Written for both success and failure, so the launching instance can read either
                // OK or the error text. Exit code 1 marks failure.
                File.WriteAllText(SonucDosyasi, sonuc, Encoding.UTF8);
            }
            catch { }
            return kod;
        }
    }
}
