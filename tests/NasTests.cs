using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZalleBex;

namespace Tests
{
    public class NasTests : IDisposable
    {
        readonly Sunucu nas = new Sunucu("python3", "nas.py", "--account muhasebe:gizli");
        readonly string kaynak;
        /// <summary>
        /// The main program's assembly path, run as a separate process with /auto.
        /// </summary>
        static readonly string Exe = typeof(Ayarlar).Assembly.Location;

        public NasTests()
        {
            Ortam.AyarlariSil();
            kaynak = Path.Combine(Ortam.GeciciKlasor(), "Belgeler");
            Directory.CreateDirectory(Path.Combine(kaynak, "alt"));
            File.WriteAllText(Path.Combine(kaynak, "fatura.txt"), "fatura 42");
            File.WriteAllText(Path.Combine(kaynak, "alt", "not.txt"), "not");
        }

        public void Dispose()
        {
            nas.Dispose();
        }

        Ayarlar AyarYaz(string sifre, YedekGorevi g)
        {
            Ayarlar a = new Ayarlar();
            a.Sunucu = "http://127.0.0.1:" + nas.Port;
            a.Kullanici = "muhasebe";
            a.SifreEnc = Guvenlik.Sifrele(sifre);
            a.Gorevler.Add(g);
            a.Kaydet();
            return a;
        }

        YedekGorevi Gorev(string id)
        {
            YedekGorevi g = new YedekGorevi();
            g.Id = id;
            g.Ad = "Gece Yedeği";
            g.Klasorler.Add(kaynak);
            return g;
        }

        string NasKlasoru(string alt)
        {
            // Uploads land under homes/<user>/Yedekler/<safe machine name>/<alt>.
            return Path.Combine(nas.Kok, "homes", "muhasebe", "Yedekler", Motor.Guvenli(Environment.MachineName), alt);
        }

        [Fact]
        public void AutoKlasoruZipleyipGonderirIlkYedegiSaklarDurumuYazar()
        {
            AyarYaz("gizli", Gorev("2"));
            Assert.Equal(0, Ortam.Calistir(Exe, "/auto 2"));

            // The task name "Gece Yedeği" becomes "Gece_Yedeği": the space is replaced and Turkish
            // letters are kept.
            string[] ziple = Directory.GetFiles(NasKlasoru("Gece_Yedeği/Klasorler"));
            Assert.Single(ziple);
            // Archive names are <source folder>_yyyyMMdd_HHmm.zip.
            Assert.Matches(@"Belgeler_\d{8}_\d{4}\.zip$", ziple[0]);
            using (ZipArchive z = ZipFile.OpenRead(ziple[0]))
            using (StreamReader r = new StreamReader(z.Entries.First(e => e.Name == "fatura.txt").Open()))
                Assert.Equal("fatura 42", r.ReadToEnd());
            // With IlkYedekSakla at its default, the first backup is also copied to
            // Kalici/Ilk_Yedekler under the same name.
            Assert.True(File.Exists(Path.Combine(NasKlasoru("Kalici/Ilk_Yedekler"), Path.GetFileName(ziple[0]))));
            Assert.Contains("TAMAM", File.ReadAllText(Path.Combine(NasKlasoru("Gece_Yedeği"), "son_yedek_log.txt")));

            Durum d = Durum.Yukle("2");
            Assert.Equal(1, d.Basari);
            Assert.Equal(0, d.Hata);
            Assert.True(d.Otomatik);
            Assert.True(DateTime.Now - d.SonYedek < TimeSpan.FromMinutes(5));
        }

        [Fact]
        public void AutoHatalari_YanlisNasSifresi2BilinmeyenGorev4()
        {
            AyarYaz("yanlis", Gorev("1"));
            // Exit code 2 means login failed and 4 means no task with that id. The NAS error text
            // goes to the log.
            Assert.Equal(2, Ortam.Calistir(Exe, "/auto 1"));
            Assert.Equal("NAS'a bağlanılamadı", Durum.Yukle("1").Ozet);
            Assert.Contains("Kullanıcı adı veya şifre yanlış.", File.ReadAllText(Ayarlar.LogDosyasi));
            Assert.Equal(4, Ortam.Calistir(Exe, "/auto 7"));
        }

        [Fact]
        public void EskiYedeklerSaklaSayisinaIndirilirParcalarBirlikteSilinir()
        {
            YedekGorevi g = Gorev("1");
            g.Sakla = 2;
            Ayarlar a = AyarYaz("gizli", g);
            a.IlkYedekSakla = false;
            string hedef = NasKlasoru("Gece_Yedeği/Klasorler");
            Directory.CreateDirectory(hedef);
            foreach (string ad in new[] { "Belgeler_20200101_0300.zip", "Belgeler_20200102_0300.zip", "Belgeler_20200103_0300.zip.001",
                                          "Belgeler_20200103_0300.zip.BIRLESTIR.cmd", "Diger_20200101_0300.zip" })
                File.WriteAllText(Path.Combine(hedef, ad), "eski");

            Motor m = new Motor(null, null);
            m.Calistir(a, g);

            List<string> kalan = Directory.GetFiles(hedef).Select(Path.GetFileName).OrderBy(s => s).ToList();
            // Belgeler ends up with sets 0101, 0102, 0103 and the new one. Sakla=2 keeps 0103 and
            // the new set, deleting two files. That leaves 5 − 2 + 1 = 4, and the Diger file is
            // untouched.
            Assert.Equal(5 - 2 + 1, kalan.Count);
            // A split set (.zip.001 plus .BIRLESTIR.cmd) counts as one backup and stays together.
            Assert.Equal(new[] { "Belgeler_20200103_0300.zip.001", "Belgeler_20200103_0300.zip.BIRLESTIR.cmd" }, kalan.Take(2));
            Assert.Equal("Diger_20200101_0300.zip", kalan[3]);
            Assert.Equal(0, m.Hata);
        }

        [Fact]
        public void YuzMegabayttanBuyukYedekParcalarHalindeGider()
        {
            byte[] rastgele = new byte[1024 * 1024];
            // Random bytes with a fixed seed hardly compress, so the zip stays above the 100 MiB
            // split size.
            new Random(1).NextBytes(rastgele);
            using (FileStream f = File.Create(Path.Combine(kaynak, "arsiv.zip")))
            {
                for (int i = 0; i < 100; i++) f.Write(rastgele, 0, rastgele.Length);
                f.Write(rastgele, 0, 5000);
            }
            YedekGorevi g = Gorev("1");
            Ayarlar a = AyarYaz("gizli", g);
            a.IlkYedekSakla = false;
            new Motor(null, null).Calistir(a, g);

            string[] dosyalar = Directory.GetFiles(NasKlasoru("Gece_Yedeği/Klasorler")).OrderBy(s => s).ToArray();
            Assert.Equal(3, dosyalar.Length);
            Assert.EndsWith(".zip.001", dosyalar[0]);
            Assert.EndsWith(".zip.002", dosyalar[1]);
            Assert.EndsWith(".zip.BIRLESTIR.cmd", dosyalar[2]);
            // The first part is exactly 104,857,600 bytes. The second holds the rest, and the .cmd
            // records adet=2.
            Assert.Equal(100L * 1024 * 1024, new FileInfo(dosyalar[0]).Length);
            Assert.Contains("adet=2", File.ReadAllText(dosyalar[2]));

            string birlesik = Path.Combine(Ortam.GeciciKlasor(), "birlesik.zip");
            // Simply concatenating the parts in name order must give back a valid zip.
            using (FileStream cik = File.Create(birlesik))
                foreach (string parca in dosyalar.Take(2))
                    using (FileStream gir = File.OpenRead(parca)) gir.CopyTo(cik);
            using (ZipArchive z = ZipFile.OpenRead(birlesik))
                Assert.Equal(100L * 1024 * 1024 + 5000, z.Entries.First(e => e.Name == "arsiv.zip").Length);
            File.Delete(birlesik);
        }

        [Fact]
        public void KaliciYedekAciklamaliKlasoreYazilirVeListelenir()
        {
            Ayarlar a = AyarYaz("gizli", Gorev("1"));
            Directory.CreateDirectory(NasKlasoru("Kalici/Ilk_Yedekler"));
            File.WriteAllText(Path.Combine(NasKlasoru("Kalici/Ilk_Yedekler"), "Belgeler_20200101_0300.zip"), "ilk");

            Motor m = new Motor(null, null);
            m.KaliciCalistir(a, "Yıl sonu", new List<string>(), new List<string> { kaynak });
            Assert.Equal(1, m.Basari);

            // A manual permanent backup goes into a folder under Kalici ending in the description
            // with spaces as underscores.
            string yer = Directory.GetDirectories(NasKlasoru("Kalici")).Single(d => d.EndsWith("_Yıl_sonu"));
            Assert.Single(Directory.GetFiles(Path.Combine(yer, "Klasorler"), "Belgeler_*.zip"));
            Assert.Contains("Açıklama   : Yıl sonu", File.ReadAllText(Path.Combine(yer, "BILGI.txt")));

            List<string> liste = Motor.KaliciListesi(a);
            // First backups are listed as "ILK|file" before manual ones as "EL|folder".
            Assert.Equal(new[] { "ILK|Belgeler_20200101_0300.zip", "EL|" + Path.GetFileName(yer) }, liste);
        }

        [Fact]
        public void PenceredenSimdiYedekleIlerlemeVeKayitGosterir()
        {
            AyarYaz("gizli", Gorev("1"));
            using (AnaForm f = new AnaForm())
            {
                f.Show();
                Application.DoEvents();
                List<Button> butonlar = Ortam.Alan<List<Button>>(f, "durumButonlari");
                Ortam.Tikla(butonlar[0]);
                // The button is disabled while a run is in progress.
                Assert.False(butonlar[0].Enabled);
                DateTime son = DateTime.Now.AddMinutes(2);
                // Pumping messages for up to 2 minutes lets UI updates from the running backup be
                // processed.
                while (Ortam.Alan<bool>(f, "calisiyor") && DateTime.Now < son)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Equal(100, Ortam.Alan<ProgressBar>(f, "pb").Value);
                Assert.Contains("TAMAM", Ortam.Alan<TextBox>(f, "txtLog").Text);
                Assert.Contains("1 başarılı, 0 hatalı", string.Join("|", Kontroller(f).Select(c => c.Text)));
            }
        }

        /// <summary>
        /// Depth-first walk over all nested controls, so labels inside panels are found too.
        /// </summary>
        static IEnumerable<Control> Kontroller(Control c)
        {
            foreach (Control alt in c.Controls)
            {
                yield return alt;
                foreach (Control x in Kontroller(alt)) yield return x;
            }
        }
    }
}
