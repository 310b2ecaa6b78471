using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZalleBex;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Testlerin ortak yardımcıları: temiz ayar klasörü, özel alanlar, programı çalıştırma.</summary>
    internal static class Ortam
    {
        /// <summary>
        /// Climbs four directories up from the test assembly's folder, so the build output must sit
        /// exactly that deep under the root that holds stubs/.
        /// </summary>
        public static readonly string Kok = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Ortam).Assembly.Location), "..", "..", "..", ".."));

        public static void AyarlariSil()
        {
            // Deletes recursively so each test starts with no saved settings.
            if (Directory.Exists(Ayarlar.Klasor)) Directory.Delete(Ayarlar.Klasor, true);
        }

        public static T Alan<T>(object o, string ad)
        {
            // A misspelled field name makes GetField return null, and the test fails with a
            // NullReferenceException.
            return (T)o.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Tikla(Control c)
        {
            // OnClick is protected, so it is reached through reflection. DoEvents then pumps the
            // messages the click queued before the test checks the result.
            c.GetType().GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        public static string GeciciKlasor()
        {
            string d = Path.Combine(Path.GetTempPath(), "zbtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Bir .exe'yi mono ile çalıştırır, çıkış kodunu döndürür.</summary>
        public static int Calistir(string exe, string arg, string path = null)
        {
            // Only the exe path is quoted; arg is passed as is, so the caller quotes its own
            // parts.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + arg);
            psi.UseShellExecute = false;
            // The given folder goes before the inherited PATH, so its programs are found first.
            if (path != null) psi.EnvironmentVariables["PATH"] = path + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(psi))
            {
                // 300000 ms is five minutes. A hung process is killed before the timeout is
                // thrown.
                if (!p.WaitForExit(300000)) { p.Kill(); throw new TimeoutException(exe + " " + arg); }
                return p.ExitCode;
            }
        }
    }
}

namespace Tests
{
    /// <summary>stubs/ altındaki bir yerine-geçen sunucuyu boş bir portta başlatır ("PORT n" satırını bekler).</summary>
    internal class Sunucu : IDisposable
    {
        public readonly int Port;
        public readonly string Kok = Ortam.GeciciKlasor();
        private readonly Process p;

        public Sunucu(string python, string betik, string arg)
        {
            ProcessStartInfo psi = new ProcessStartInfo(python, "\"" + Path.Combine(Ortam.Kok, "stubs", betik) + "\" --root \"" + Kok + "\" --port 0 " + arg);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            p = Process.Start(psi);
            // Port 0 lets the OS pick a free port. ReadLine blocks until the stub prints its first
            // line, and Substring(5) drops "PORT ", so "PORT 51234" gives 51234.
            Port = int.Parse(p.StandardOutput.ReadLine().Substring(5));
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited; that is ignored so the handle is
            // still released.
            try { p.Kill(); } catch { }
            p.Dispose();
        }
    }
}
