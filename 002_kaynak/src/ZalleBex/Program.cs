/*
 * Starts the program in one of four modes chosen by the first argument: "/auto" runs a saved task
 * without a window and turns its outcome into an exit code, "/gorev" and "/hazirla" hand off to
 * Yonetici, and anything else opens AnaForm. Main wraps everything so that a startup exception is
 * logged by HataYaz, shown if possible, and returned as 9.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZalleBex
{
    static class Program
    {
        static void HataYaz(Exception ex)
        {
            string satir = DateTime.Now.ToString("s") + "\r\n" + ex.ToString() + "\r\n\r\n";
            // The same text is appended to a file beside the executable and to one in the temp
            // folder, and each write failure is swallowed, so logging itself never throws.
            string[] yollar = new string[] { Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ZalleBex_hata.txt"), Path.Combine(Path.GetTempPath(), "ZalleBex_hata.txt") };
            foreach (string yol in yollar)
            {
                try { File.AppendAllText(yol, satir, System.Text.Encoding.UTF8); }
                catch { }
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                return AnaMain(args);
            }
            catch (Exception ex)
            {
                HataYaz(ex);
                try
                {
                    MessageBox.Show("ZalleBex başlatılamadı:\r\n\r\n" + ex.Message, "ZalleBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { }
                return 9;
            }
        }

        static int AnaMain(string[] args)
        {
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { HataYaz(e.Exception); MessageBox.Show(e.Exception.Message, "ZalleBex hata", MessageBoxButtons.OK, MessageBoxIcon.Error); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { if (e.ExceptionObject is Exception) { HataYaz((Exception)e.ExceptionObject); } };
            if (args.Length > 0 && args[0].Equals("/auto", StringComparison.OrdinalIgnoreCase))
            {
                Ayarlar a = Ayarlar.Yukle();
                // Without a second argument the task id defaults to "1", so "/auto" on its own
                // runs the task GorevBul finds for "1".
                string idArg = args.Length > 1 ? args[1] : "1";
                YedekGorevi g = a.GorevBul(idArg);
                if (g == null) return 4;
                Motor m = new Motor(null, null);
                m.Otomatik = true;
                try { m.Calistir(a, g); } catch { return 3; }
                // The /auto exit codes are 4 when no task matches the id, 3 when Calistir throws,
                // 2 when it finishes with a nonzero Hata, and 0 otherwise.
                return m.Hata == 0 ? 0 : 2;
            }
            if (args.Length > 0 && args[0].Equals("/gorev", StringComparison.OrdinalIgnoreCase))
            {
                return Yonetici.GorevAyarla();
            }
            if (args.Length > 0 && args[0].Equals("/hazirla", StringComparison.OrdinalIgnoreCase))
            {
                try { Yonetici.Hazirla(); return 0; }
                catch { return 1; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // When the settings folder is not writable, the "/hazirla" step is requested through
            // Yonetici.Calistir and the check repeats. The form still opens if the folder stays
            // unwritable, after a warning.
            if (!Yonetici.Yazilabilir())
            {
                Yonetici.Calistir("/hazirla");
                if (!Yonetici.Yazilabilir())
                {
                    MessageBox.Show("Ayar klasörüne yazılamıyor (" + Ayarlar.Klasor + ").\r\nProgramı bir kez sağ tık → 'Yönetici olarak çalıştır' ile açın.", "ZalleBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            Application.Run(new AnaForm());
            return 0;
        }
    }
}
