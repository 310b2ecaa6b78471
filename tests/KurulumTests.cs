extern alias kurulum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using kurulum::GalmeLia;
using Xunit;

namespace Tests
{
    public class KurulumTests
    {
        static void AyarSifirla()
        {
            if (File.Exists(KurulumAyar.Dosya)) File.Delete(KurulumAyar.Dosya);
            // KurulumAyar caches loaded settings in the static field "mevcut". Deleting the file
            // alone would leave the previous test's values in memory.
            typeof(KurulumAyar).GetField("mevcut", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void SihirbazHosgeldinleAcilirSozlesmesizIlerlemezVeAyarsizHerSifreyiReddeder()
        {
            AyarSifirla();
            Sihirbaz f = new Sihirbaz();
            f.Show();
            Panel[] sayfalar = Ortam.Alan<Panel[]>(f, "sayfalar");
            Assert.True(sayfalar[0].Visible);
            Assert.Contains(LinkMetinleri(sayfalar[0]), s => s.Contains("Yönetici ayarları"));
            Assert.Contains(LinkMetinleri(sayfalar[2]), s => s == "Şifremi unuttum");

            Button ileri = Ortam.Alan<Button>(f, "btnIleri");
            Ortam.Tikla(ileri);
            Assert.True(sayfalar[1].Visible);
            // Next stays disabled until the agreement box is ticked.
            Assert.False(ileri.Enabled);
            Ortam.Alan<CheckBox>(f, "chkKabul").Checked = true;
            Assert.True(ileri.Enabled);
            Ortam.Tikla(ileri);
            Assert.True(sayfalar[2].Visible);

            // With no settings file present, every password is rejected; "1234" is one sample.
            Assert.False(File.Exists(KurulumAyar.Dosya));
            Ortam.Alan<TextBox>(f, "txtSifre").Text = "1234";
            Ortam.Tikla(ileri);
            Assert.True(sayfalar[2].Visible);
            Assert.StartsWith("Kurulum şifresi hatalı", Ortam.Alan<Label>(f, "lblSifreHata").Text);
            typeof(Sihirbaz).GetField("sayfa", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, 6);
            f.Close();
        }

        static List<string> LinkMetinleri(Panel p)
        {
            List<string> l = new List<string>();
            foreach (Control c in p.Controls)
                if (c is LinkLabel) l.Add(c.Text);
            return l;
        }

        [Fact]
        public void KurulumProgramiKlasoreYazarKisayolOlusturur()
        {
            string klasor = Path.Combine(Ortam.GeciciKlasor(), "ZalleBex");
            List<int> yuzdeler = new List<int>();
            Islem.Kur(klasor, true, true, (yuzde, mesaj) => yuzdeler.Add(yuzde));

            // The last progress report must be 100, with at least five steps before it counts.
            Assert.Equal(100, yuzdeler[yuzdeler.Count - 1]);
            Assert.True(yuzdeler.Count >= 5);
            string exe = Path.Combine(klasor, "ZalleBex.exe");
            // The installed exe returns exit code 4 for the unknown task id "yok", as in NasTests.
            Assert.Equal(4, Ortam.Calistir(exe, "/auto yok"));
            string kisayol = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZalleBex.url");
            Assert.Contains(new Uri(exe).AbsoluteUri, File.ReadAllText(kisayol));
            // The desktop is the real user folder, not a temp one, so the shortcut is removed
            // here.
            File.Delete(kisayol);
            Assert.Equal(klasor, Islem.KuruluKlasor());
        }

        [Fact]
        public void YoneticiPenceresiAyarlariKaydederVeYenidenOkunur()
        {
            AyarSifirla();
            try
            {
                using (YoneticiPenceresi p = new YoneticiPenceresi("yeni-sifre"))
                {
                    Assert.Equal("yeni-sifre", p.txtSifre.Text);
                    p.txtMail.Text = "muhasebe@firma.example";
                    p.txtGmailAdres.Text = "gonderen@gmail.example";
                    p.txtGmailSifre.Text = "uygulama";
                    p.txtTelefon.Text = "0212 000 00 00";
                    p.Kaydet();
                }
                KurulumAyar a = KurulumAyar.Yukle();
                Assert.Equal("yeni-sifre", a.Sifre);
                Assert.Equal("muhasebe@firma.example", a.Mail);
                Assert.Equal("gonderen@gmail.example", a.GmailAdres);
                Assert.Equal("uygulama", a.GmailSifre);
                Assert.Equal("0212 000 00 00", a.Telefon);
                Assert.True(Sabit.SifreDogru("yeni-sifre"));
                // Password comparison is case-sensitive.
                Assert.False(Sabit.SifreDogru("Yeni-sifre"));
                // "muhasebe" keeps its first two letters and the rest becomes six stars. The
                // domain is unchanged.
                Assert.Equal("mu******@firma.example", KurulumAyar.Maskele(a.Mail));
            }
            finally
            {
                AyarSifirla();
            }
        }
    }
}
