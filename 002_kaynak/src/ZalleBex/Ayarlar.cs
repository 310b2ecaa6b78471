/*
 * Holds the program's saved configuration and each task's last-run status as XML files in a shared
 * application-data folder. Ayarlar.Yukle reads ayarlar.xml, or builds defaults when the file is
 * missing or unreadable. It then calls Gocur, which turns the older single-schedule fields into a
 * first YedekGorevi when no tasks exist, so every loaded Ayarlar has at least one task. Each
 * YedekGorevi computes its own next run time from Siklik, Saat and its anchor or day fields. Durum
 * stores one task's last result in a file keyed by that task's Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ZalleBex
{
    /// <summary>Tek bir yedekleme görevi: takım, klasör, zaman planı, saklama.</summary>
    public class YedekGorevi
    {
        /// <summary>
        /// Used by GorevBul, YeniId and the Durum file name. Non-numeric ids are ignored by YeniId.
        /// </summary>
        public string Id = "";                                        // Windows görev adı: ZalleBex Gorev {Id}
        public string Ad = "Yeni görev";
        public List<string> Veritabanlari = new List<string>();
        public List<string> Klasorler = new List<string>();
        /// <summary>
        /// Only null falls back to Ad. An empty string, as set by Gocur for the migrated task,
        /// gives an empty NAS sub-folder name.
        /// </summary>
        public string KlasorAdi;                                      // null ise Ad'dan üretilir
        public bool Zamanla = true;
        public string Saat = "03:00";
        /// <summary>
        /// Any value outside 1–4 is handled as daily by SonrakiCalisma, and SiklikMetni shows the
        /// first label for it.
        /// </summary>
        public int Siklik = 0;           // 0 günlük, 1 2 günde bir, 2 3 günde bir, 3 haftalık, 4 aylık
        public int HaftaGunu = 0;        // 0=Pazartesi … 6=Pazar
        public int AyGunu = 1;           // aylık yedeğin ayın hangi günü
        /// <summary>
        /// Only read for Siklik 1 and 2. If it does not parse, today's date is used as the anchor.
        /// </summary>
        public string GorevBaslangic = ""; // gün aralıklı yedeklerde çıpa tarihi (yyyy-MM-dd)
        public int Sakla = 7;
        public bool KacanYedek = true;
        public bool Uyandir = true;

        public string NasAltKlasor => KlasorAdi ?? Motor.Guvenli(Ad);
        /// <summary>
        /// The first task keeps a fixed legacy name, so the Windows task created for the migrated
        /// settings is still found under its old name.
        /// </summary>
        public string WindowsGorevAdi => Id == "1" ? "ZalleBex Otomatik Yedek" : "ZalleBex Gorev " + Id;

        public string SiklikMetni()
        {
            // HaftaGunu is clamped to 0–6 here, so an out-of-range stored value never indexes past
            // GunAdlari.
            string s = (Siklik >= 0 && Siklik < Ayarlar.SiklikAdlari.Length) ? Ayarlar.SiklikAdlari[Siklik] : Ayarlar.SiklikAdlari[0];
            if (Siklik == 3) s += " (" + Ayarlar.GunAdlari[Math.Max(0, Math.Min(6, HaftaGunu))] + ")";
            if (Siklik == 4) s += " (ayın " + AyGunu + ". günü)";
            return s + ", " + Saat;
        }

        public DateTime SonrakiCalisma()
        {
            DateTime saat;
            // An Saat that does not match "HH:mm" falls back to 03:00. Only the time of day from
            // this value is used below.
            if (!DateTime.TryParseExact(Saat, "HH:mm", null, System.Globalization.DateTimeStyles.None, out saat))
                saat = DateTime.Today.AddHours(3);
            DateTime simdi = DateTime.Now;
            DateTime bugun = DateTime.Today.Add(saat.TimeOfDay);
            DateTime aday;
            // Steps forward from the anchor in fixed 2- or 3-day strides, so runs stay on the
            // anchor's rhythm. Example: anchor 5 days ago at 03:00, interval 2 gives candidates
            // −5, −3, −1, then +1 day, so the result is tomorrow at 03:00. An anchor in the future
            // is returned unchanged.
            if (Siklik == 1 || Siklik == 2)   // 2/3 günde bir — çıpa tarihinden itibaren
            {
                int aralik = Siklik == 1 ? 2 : 3;
                DateTime cipa;
                if (!DateTime.TryParseExact(GorevBaslangic, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out cipa)) cipa = DateTime.Today;
                aday = cipa.Date.Add(saat.TimeOfDay);
                while (aday <= simdi) aday = aday.AddDays(aralik);
                return aday;
            }
            else if (Siklik == 3)   // haftalık
            {
                // Converts the 0=Monday numbering to DayOfWeek, where Sunday is 0. For example,
                // Monday 0 becomes 1 and Sunday 6 becomes 7 % 7 = 0.
                int w = (HaftaGunu + 1) % 7;
                // Eight days are checked so that, when today is the chosen weekday but the time
                // has passed, i = 7 finds the same weekday next week.
                for (int i = 0; i < 8; i++)
                {
                    DateTime a = bugun.AddDays(i);
                    if ((int)a.DayOfWeek == w && a > simdi) return a;
                }
            }
            else if (Siklik == 4)   // aylık
            {
                // The day is clamped to 1–28 so the date exists in every month. For example,
                // AyGunu 31 runs on the 28th, and a time already passed this month moves to the
                // next month.
                DateTime a = new DateTime(simdi.Year, simdi.Month, Math.Min(28, Math.Max(1, AyGunu))).Add(saat.TimeOfDay);
                if (a <= simdi) a = a.AddMonths(1);
                return a;
            }
            // Daily, and any unknown Siklik: today at Saat if still ahead, otherwise tomorrow.
            return bugun > simdi ? bugun : bugun.AddDays(1);
        }
    }

    public class Ayarlar
    {
        public string Sunucu = "https://yedek-nas.example";
        public string Kullanici = "";
        /// <summary>
        /// Holds the password text produced by Guvenlik.Sifrele, not the plain password.
        /// SqlSifreEnc works the same way.
        /// </summary>
        public string SifreEnc = "";
        public string SqlSunucu = "";
        public bool SqlWindows = true;
        public string SqlKullanici = "sa";
        public string SqlSifreEnc = "";
        /// <summary>
        /// When true, the NasIstemci constructor accepts every server certificate.
        /// </summary>
        public bool SertifikaYoksay = false;
        /// <summary>Eski tekil zamanlama — yalnızca eski kayıtlardan geçiş için.</summary>
        public bool Zamanla = true;
        public string Saat = "03:00";
        public int Sakla = 7;
        public bool KacanYedek = true;
        public bool Uyandir = true;
        public bool IlkYedekSakla = true;
        public List<string> KaliciKlasorler = new List<string>();
        // eski tekil zamanlama alanları — yalnızca eski ayarlardan göç için
        public List<string> Veritabanlari = new List<string>();
        public List<string> Klasorler = new List<string>();
        public int Siklik = 0;
        public int HaftaGunu = 0;
        public int AyGunu = 1;
        public string GorevBaslangic = "";

        /// <summary>
        /// The task list that replaces the single-schedule fields above. Gocur fills it from them
        /// only when it is empty.
        /// </summary>
        public List<YedekGorevi> Gorevler = new List<YedekGorevi>();
        public static readonly string[] SiklikAdlari = { "Her gün", "2 günde bir", "3 günde bir", "Haftada bir", "Ayda bir" };
        public static readonly string[] GunAdlari = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };

        /// <summary>
        /// Runs after every load, including when defaults are built. It copies the legacy fields
        /// into task "1" and picks a name from the frequency. For example, Siklik 4 gives "Aylık
        /// Yedek", and no databases or folders gives "Yedek".
        /// </summary>
        private static void Gocur(Ayarlar a)
        {
            if (a.Gorevler.Count > 0) return;
            YedekGorevi g = new YedekGorevi();
            g.Id = "1";
            g.Ad = (a.Veritabanlari.Count + a.Klasorler.Count) > 0 ? "Günlük Yedek" : "Yedek";
            // Set to an empty string rather than left null, so NasAltKlasor does not derive a
            // folder from the new Ad.
            g.KlasorAdi = "";
            // The lists are copied, so later edits to the task do not change the legacy fields.
            g.Veritabanlari = new List<string>(a.Veritabanlari);
            g.Klasorler = new List<string>(a.Klasorler);
            g.Zamanla = a.Zamanla; g.Saat = a.Saat; g.Sakla = a.Sakla;
            g.KacanYedek = a.KacanYedek; g.Uyandir = a.Uyandir;
            g.Siklik = a.Siklik; g.HaftaGunu = a.HaftaGunu; g.AyGunu = a.AyGunu; g.GorevBaslangic = a.GorevBaslangic;
            if (g.Siklik == 3) g.Ad = "Haftalık Yedek";
            else if (g.Siklik == 4) g.Ad = "Aylık Yedek";
            a.Gorevler.Add(g);
        }

        public YedekGorevi GorevBul(string id)
        {
            foreach (YedekGorevi g in Gorevler)
                if (g.Id == id) return g;
            return null;
        }

        /// <summary>
        /// Returns one more than the highest numeric Id, or "1" for an empty list. For example, ids
        /// "3" and "1" give "4", and "a" alone gives "1".
        /// </summary>
        public string YeniId()
        {
            int max = 1, n;
            foreach (YedekGorevi g in Gorevler)
                if (int.TryParse(g.Id, out n) && n >= max) max = n + 1;
            return max.ToString();
        }

        /// <summary>
        /// Collects the databases from all tasks without duplicates, in first-seen order. The
        /// comparison is ordinal and case-sensitive. TumKlasorler does the same for folders.
        /// </summary>
        public List<string> TumDbler()
        {
            List<string> l = new List<string>();
            foreach (YedekGorevi g in Gorevler)
                foreach (string d in g.Veritabanlari)
                    if (!l.Contains(d)) l.Add(d);
            return l;
        }

        public List<string> TumKlasorler()
        {
            List<string> l = new List<string>();
            foreach (YedekGorevi g in Gorevler)
                foreach (string k in g.Klasorler)
                    if (!l.Contains(k)) l.Add(k);
            return l;
        }

        public string SiklikMetni()
        {
            string s = (Siklik >= 0 && Siklik < SiklikAdlari.Length) ? SiklikAdlari[Siklik] : SiklikAdlari[0];
            if (Siklik == 3) s += " (" + GunAdlari[Math.Max(0, Math.Min(6, HaftaGunu))] + ")";
            if (Siklik == 4) s += " (ayın " + AyGunu + ". günü)";
            return s + ", saat " + Saat;
        }

        /// <summary>Sıkılığa göre bir sonraki çalışma zamanı.</summary>
        public DateTime SonrakiCalisma()
        {
            DateTime saat;
            if (!DateTime.TryParseExact(Saat, "HH:mm", null, System.Globalization.DateTimeStyles.None, out saat))
                saat = DateTime.Today.AddHours(3);
            DateTime simdi = DateTime.Now;
            DateTime bugun = DateTime.Today.Add(saat.TimeOfDay);
            // Daily is handled first here, so an Siklik outside 0–4 falls through every branch to
            // the final return.
            if (Siklik == 0) return bugun > simdi ? bugun : bugun.AddDays(1);
            else if (Siklik == 1 || Siklik == 2)   // 2/3 günde bir — çıpa tarihinden itibaren
            {
                int aralik = Siklik == 1 ? 2 : 3;
                DateTime cipa;
                if (!DateTime.TryParseExact(GorevBaslangic, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out cipa)) cipa = DateTime.Today;
                DateTime aday = cipa.Date.Add(saat.TimeOfDay);
                while (aday <= simdi) aday = aday.AddDays(aralik);
                return aday;
            }
            else if (Siklik == 3)   // haftalık
            {
                int w = (HaftaGunu + 1) % 7;   // C#: 0=Pazar … 6=Cumartesi → biz 0=Pazartesi
                for (int i = 0; i < 8; i++)
                {
                    DateTime aday = bugun.AddDays(i);
                    if ((int)aday.DayOfWeek == w && aday > simdi) return aday;
                }
            }
            else if (Siklik == 4)   // aylık
            {
                DateTime aday = new DateTime(simdi.Year, simdi.Month, Math.Min(28, Math.Max(1, AyGunu))).Add(saat.TimeOfDay);
                if (aday <= simdi) aday = aday.AddMonths(1);
                return aday;
            }
            return bugun;
        }

        public static string Klasor => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalleBex");
        public static string Dosya => Path.Combine(Klasor, "ayarlar.xml");
        public static string LogDosyasi => Path.Combine(Klasor, "log.txt");

        /// <summary>
        /// Any read or XML error is swallowed, and a fresh default Ayarlar is returned in its
        /// place. A corrupt file therefore loads as defaults, and the next Kaydet overwrites it.
        /// </summary>
        public static Ayarlar Yukle()
        {
            try
            {
                if (File.Exists(Dosya))
                {
                    XmlSerializer x = new XmlSerializer(typeof(Ayarlar));
                    using (FileStream f = File.OpenRead(Dosya))
                    {
                        Ayarlar a = (Ayarlar)x.Deserialize(f);
                        Gocur(a);
                        return a;
                    }
                }
            }
            catch { }
            { Ayarlar a = new Ayarlar(); Ayarlar.Gocur(a); return a; }
        }

        /// <summary>
        /// Unlike Yukle, this does not catch exceptions, so write failures reach the caller.
        /// File.Create truncates any existing file first.
        /// </summary>
        public void Kaydet()
        {
            Directory.CreateDirectory(Klasor);
            XmlSerializer x = new XmlSerializer(typeof(Ayarlar));
            using (FileStream f = File.Create(Dosya)) x.Serialize(f, this);
        }
    }

    public class Durum
    {
        /// <summary>
        /// MinValue marks a task that has no recorded run.
        /// </summary>
        public DateTime SonYedek = DateTime.MinValue;
        public int Basari = 0;
        public int Hata = 0;
        public string Ozet = "";
        public bool Otomatik = false;

        /// <summary>
        /// For task "1" only, the legacy durum.xml is read while durum_1.xml does not yet exist.
        /// Kaydet always writes the per-id name, so the legacy file stops being read after the
        /// first save.
        /// </summary>
        private static string Dosya(string id)
        {
            string adli = Path.Combine(Ayarlar.Klasor, "durum_" + id + ".xml");
            // eski tek dosyalı durumu ilk göreve devret
            if (id == "1" && !File.Exists(adli) && File.Exists(Path.Combine(Ayarlar.Klasor, "durum.xml")))
                return Path.Combine(Ayarlar.Klasor, "durum.xml");
            return adli;
        }
        /// <summary>
        /// A missing or unreadable status file gives a new, empty Durum.
        /// </summary>
        public static Durum Yukle(string id)
        {
            try
            {
                string d = Dosya(id);
                if (File.Exists(d))
                {
                    XmlSerializer x = new XmlSerializer(typeof(Durum));
                    using (FileStream f = File.OpenRead(d)) return (Durum)x.Deserialize(f);
                }
            }
            catch { }
            return new Durum();
        }
        /// <summary>
        /// Errors are swallowed, so a failed save leaves the previous status on disk.
        /// </summary>
        public void Kaydet(string id)
        {
            try
            {
                Directory.CreateDirectory(Ayarlar.Klasor);
                XmlSerializer x = new XmlSerializer(typeof(Durum));
                using (FileStream f = File.Create(Path.Combine(Ayarlar.Klasor, "durum_" + id + ".xml"))) x.Serialize(f, this);
            }
            catch { }
        }
    }
}
