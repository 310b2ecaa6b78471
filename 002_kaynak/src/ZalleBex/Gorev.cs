/*
 * Turns each backup job's settings into a Task Scheduler XML definition and registers it through
 * schtasks.exe, then deletes the tasks of jobs that no longer qualify. Senkronize drives the flow.
 * It reads the ids recorded last time in gorev_kurulu.txt, calls Kur for each scheduled job that
 * has at least one database or folder, deletes the Windows task of every recorded id it did not
 * reinstall, and rewrites the file with the installed ids. Kur also copies the running executable
 * into the settings folder, so each task points at that path. KuruluIdler hands the recorded list
 * to callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Windows.Forms;

namespace ZalleBex
{
    /// <summary>Her YedekGorevi icin Windows Zamanlanmis Gorevi kurar ve kaldirir.</summary>
    internal static class Gorev
    {
        /// <summary>
        /// Holds the ids installed by the last Senkronize, one per line; Senkronize uses it to find
        /// the tasks it must delete.
        /// </summary>
        static string KuruluDosya
        {
            get { return Path.Combine(Ayarlar.Klasor, "gorev_kurulu.txt"); }
        }

        /// <summary>
        /// Runs schtasks.exe without a window and waits for it to finish, then returns its exit
        /// code. Standard output and standard error are joined into cikti, so Kur can show
        /// schtasks' own error text.
        /// </summary>
        static int Calistir(string arg, out string cikti)
        {
            var psi = new ProcessStartInfo("schtasks.exe", arg);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (var p = Process.Start(psi))
            {
                cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static string XmlKacis(string s)
        {
            return SecurityElement.Escape(s);
        }

        /// <summary>
        /// Removes double quotes because the task name is wrapped in quotes on the schtasks command
        /// line; a null name becomes an empty string.
        /// </summary>
        static string Tirnaksiz(string s)
        {
            return (s ?? "").Replace("\"", "");
        }

        public static string Kur(YedekGorevi g)
        {
            string yol = Path.Combine(Ayarlar.Klasor, "ZalleBex.exe");
            string kaynak = Application.ExecutablePath;
            // Copies only when running from another location, because File.Copy onto the same file
            // throws. The comparison ignores case, as Windows paths do.
            if (!string.Equals(Path.GetFullPath(kaynak), Path.GetFullPath(yol), StringComparison.OrdinalIgnoreCase))
                File.Copy(kaynak, yol, true);

            // An empty start date is set to today and stored on the job object, so later installs
            // reuse the same StartBoundary.
            if (string.IsNullOrEmpty(g.GorevBaslangic)) g.GorevBaslangic = DateTime.Today.ToString("yyyy-MM-dd");
            // Saat is joined as hours and minutes; for example Saat "02:30" gives a boundary
            // ending in T02:30:00.
            string baslangic = g.GorevBaslangic + "T" + g.Saat + ":00";
            string[] gun = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
            string tetik;
            // Siklik picks the trigger: 1 runs every 2 days, 2 every 3 days, 3 weekly on
            // HaftaGunu, 4 monthly on AyGunu, and any other value daily.
            switch (g.Siklik)
            {
                case 1: tetik = "<ScheduleByDay><DaysInterval>2</DaysInterval></ScheduleByDay>"; break;
                case 2: tetik = "<ScheduleByDay><DaysInterval>3</DaysInterval></ScheduleByDay>"; break;
                // HaftaGunu is clamped to 0..6, where 0 is Monday; for example 9 becomes Sunday
                // and -1 becomes Monday.
                case 3: tetik = "<ScheduleByWeek><DaysOfWeek><" + gun[Math.Max(0, Math.Min(6, g.HaftaGunu))]
                              + " /></DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek>"; break;
                case 4:
                    // The day is clamped to 1..28 so it exists in every month, February included;
                    // for example 31 becomes 28.
                    tetik = "<ScheduleByMonth><DaysOfMonth><Day>" + Math.Max(1, Math.Min(28, g.AyGunu))
                          + "</Day></DaysOfMonth><Months><January /><February /><March /><April /><May /><June /><July /><August /><September /><October /><November /><December /></Months></ScheduleByMonth>";
                    break;
                default: tetik = "<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>"; break;
            }

            // The task runs as S-1-5-18 (the LocalSystem account) at the highest run level.
            // IgnoreNew skips a start while a run is still active. StartWhenAvailable follows
            // KacanYedek for missed runs, and WakeToRun follows Uyandir. The action starts the
            // copied exe with /auto and the job id, and both the path and the id are XML-escaped.
            string xml =
"<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
"<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
"  <RegistrationInfo><Description>ZalleBex - SQL ve klasör yedeklerini NAS'a gönderir</Description></RegistrationInfo>\r\n" +
"  <Triggers><CalendarTrigger><StartBoundary>" + baslangic + "</StartBoundary><Enabled>true</Enabled>" + tetik + "</CalendarTrigger></Triggers>\r\n" +
"  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
"  <Settings>\r\n" +
"    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
"    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
"    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
"    <AllowHardTerminate>true</AllowHardTerminate>\r\n" +
"    <StartWhenAvailable>" + (g.KacanYedek ? "true" : "false") + "</StartWhenAvailable>\r\n" +
"    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\r\n" +
"    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>\r\n" +
"    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n" +
"    <Enabled>true</Enabled>\r\n" +
"    <Hidden>false</Hidden>\r\n" +
"    <RunOnlyIfIdle>false</RunOnlyIfIdle>\r\n" +
"    <WakeToRun>" + (g.Uyandir ? "true" : "false") + "</WakeToRun>\r\n" +
"    <ExecutionTimeLimit>PT12H</ExecutionTimeLimit>\r\n" +
"    <Priority>7</Priority>\r\n" +
"    <RestartOnFailure><Interval>PT15M</Interval><Count>3</Count></RestartOnFailure>\r\n" +
"  </Settings>\r\n" +
"  <Actions Context=\"Author\"><Exec><Command>" + XmlKacis(yol) + "</Command><Arguments>/auto " + XmlKacis(g.Id) + "</Arguments></Exec></Actions>\r\n" +
"</Task>\r\n";
            // Encoding.Unicode writes UTF-16 to match the header's declaration. Every Kur call
            // overwrites this fixed file.
            string tmp = Path.Combine(Ayarlar.Klasor, "gorev.xml");
            File.WriteAllText(tmp, xml, System.Text.Encoding.Unicode);
            string cikti;
            // /F replaces an existing task with the same name, so reinstalling a job updates it in
            // place. A non-zero exit code throws with schtasks' output.
            int sonuc = Calistir("/Create /TN \"" + Tirnaksiz(g.WindowsGorevAdi) + "\" /XML \"" + tmp + "\" /F", out cikti);
            if (sonuc != 0)
                throw new Exception("Zamanlanmış görev oluşturulamadı: " + cikti.Trim());
            return yol;
        }

        static void Kaldir(string ad)
        {
            string cikti;
            // The exit code is ignored, so deleting a task that does not exist raises nothing.
            Calistir("/Delete /TN \"" + Tirnaksiz(ad) + "\" /F", out cikti);
        }

        /// <summary>Gorev kimliginden Windows gorev adini uretir.</summary>
        static string WindowsGorevAdi(string id)
        {
            // Id "1" gets a fixed name of its own; any other id is appended, so id 3 gives
            // "ZalleBex Gorev 3".
            return id == "1" ? "ZalleBex Otomatik Yedek" : "ZalleBex Gorev " + id;
        }

        /// <summary>Zamanlanmis gorevleri ayarlarla esitler; kullanilmayanlari siler.</summary>
        public static void Senkronize(Ayarlar a)
        {
            var kurulu = new List<string>();
            try
            {
                if (File.Exists(KuruluDosya))
                    kurulu.AddRange(File.ReadAllLines(KuruluDosya));
            }
            catch { }
            // Id 1 is always added to the candidates, so its task is deleted when job 1 is not
            // scheduled, even if the record file is missing.
            if (!kurulu.Contains("1"))
                kurulu.Add("1");

            var kalan = new List<string>();
            foreach (var g in a.Gorevler)
            {
                // Jobs that are unscheduled, or that have no databases and no folders, are
                // skipped, so the loop below deletes their tasks.
                if (!g.Zamanla || g.Veritabanlari.Count + g.Klasorler.Count == 0) continue;
                Kur(g);
                kalan.Add(g.Id);
            }
            foreach (var id in kurulu)
            {
                string s = id.Trim();
                // Ids are trimmed and blank lines skipped, so stray whitespace in the file does
                // not cause bogus deletions.
                if (s.Length > 0 && !kalan.Contains(s))
                    Kaldir(WindowsGorevAdi(s));
            }
            // Records only the ids installed in this run. If Kur throws, this line is never
            // reached and the old record stays.
            File.WriteAllLines(KuruluDosya, kalan.ToArray());
        }

        /// <summary>Son senkronizasyonda kurulmus zamanlamalar.</summary>
        public static List<string> KuruluIdler()
        {
            // A missing or unreadable file yields an empty list.
            try
            {
                if (File.Exists(KuruluDosya))
                    return new List<string>(File.ReadAllLines(KuruluDosya));
            }
            catch { }
            return new List<string>();
        }
    }
}
