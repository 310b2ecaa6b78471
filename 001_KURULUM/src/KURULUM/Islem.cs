/*
 * Installs ZalleBex. Kur creates the target folder, writes the embedded ZalleBex.exe resource into
 * it, optionally adds .url shortcuts to the desktop and Start menu, and then records the folder in
 * kurulum_yeri.txt under Sabit.AyarKlasoru. KuruluKlasor reads that record back and accepts it
 * only while ZalleBex.exe still exists there. Progress goes to the caller's callback at fixed
 * steps of 5, 20, 60, 75, 90 and 100 percent.
 */
using System;
using System.IO;

namespace GalmeLia
{
    // ---- Kurulum işlemi: klasör, ZalleBex.exe, kısayollar ----
    internal static class Islem
    {
        private static string KayitDosyasi
        {
            get { return Path.Combine(Sabit.AyarKlasoru, "kurulum_yeri.txt"); }
        }

        // Önceki kurulumun klasörü; kurulu değilse null
        public static string KuruluKlasor()
        {
            // A missing record, an unreadable record or a bad path in it all fall through to null.
            try
            {
                string klasor = File.ReadAllText(KayitDosyasi).Trim();
                if (File.Exists(Path.Combine(klasor, "ZalleBex.exe"))) return klasor;
            }
            catch
            {
            }
            return null;
        }

        public static void Kur(string klasor, bool masaustu, bool menu, Action<int, string> ilerleme)
        {
            ilerleme(5, "Klasör oluşturuluyor: " + klasor);
            // The path is made absolute so the saved record is absolute and new Uri(exe) below
            // gets an absolute path, which it needs to build a file URI.
            klasor = Path.GetFullPath(klasor);
            Directory.CreateDirectory(klasor);

            ilerleme(20, "ZalleBex.exe kopyalanıyor...");
            string exe = Path.Combine(klasor, "ZalleBex.exe");
            using (Stream kaynak = typeof(Islem).Assembly.GetManifestResourceStream("ZalleBex.exe"))
            using (FileStream hedef = File.Create(exe))
                kaynak.CopyTo(hedef);

            if (masaustu)
            {
                ilerleme(60, "Masaüstü kısayolu oluşturuluyor...");
                Kisayol(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe);
            }
            if (menu)
            {
                ilerleme(75, "Başlat menüsüne ekleniyor...");
                Kisayol(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe);
            }

            // The record is written only after the copy and the shortcuts succeed, so an install
            // that throws partway leaves no record for KuruluKlasor to find.
            ilerleme(90, "Kurulum yeri kaydediliyor...");
            Directory.CreateDirectory(Sabit.AyarKlasoru);
            File.WriteAllText(KayitDosyasi, klasor);
            ilerleme(100, "Kurulum tamamlandı.");
        }

        // COM gerektirmeyen .url kısayolu; boş özel klasör atlanır
        private static void Kisayol(string klasor, string exe)
        {
            if (klasor.Length == 0) return;
            Directory.CreateDirectory(klasor);
            // The URL is the exe's file URI, and the icon comes from the exe itself at index 0.
            File.WriteAllText(Path.Combine(klasor, "ZalleBex.url"),
                "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
        }
    }
}
