using System;
using System.IO;
using System.Windows.Forms;
using Xunit;
using ZalleBex;

namespace Tests
{
    public class AnaFormTests
    {
        [Fact]
        public void AnaFormdaDegisenAyarlarKaydedilirVeYenidenAcilincaGorunur()
        {
            // Each test starts without a settings file so earlier values cannot leak in.
            Ortam.AyarlariSil();
            using (AnaForm f = new AnaForm())
            {
                f.Show();
                MenuButon[] menu = Ortam.Alan<MenuButon[]>(f, "menuler");
                Ortam.Tikla(menu[1]);
                Ortam.Alan<TextBox>(f, "txtSunucu").Text = "http://127.0.0.1:5001";
                Ortam.Alan<TextBox>(f, "txtKullanici").Text = "muhasebe";
                Ortam.Alan<TextBox>(f, "txtSifre").Text = "gizli";
                Ortam.Tikla(menu[3]);
                Ortam.Alan<TextBox>(f, "txtAd").Text = "Gece yedeği";
                // Index 3 is the weekly frequency; GorevTests shows it yields a DaysOfWeek
                // trigger. HaftaGunu 4 maps to Friday.
                Ortam.Alan<ComboBox>(f, "cmbSiklik").SelectedIndex = 3;
                Ortam.Alan<ComboBox>(f, "cmbHaftaGunu").SelectedIndex = 4;
                Ortam.Alan<DateTimePicker>(f, "dtSaat").Value = DateTime.Today.AddHours(22).AddMinutes(30);
                Assert.True(f.Kaydet());
            }

            Assert.True(File.Exists(Ayarlar.Dosya));
            Ayarlar a = Ayarlar.Yukle();
            Assert.Equal("muhasebe", a.Kullanici);
            Assert.Equal("gizli", Guvenlik.Coz(a.SifreEnc));
            Assert.Equal("Gece yedeği", a.Gorevler[0].Ad);
            Assert.Equal(3, a.Gorevler[0].Siklik);
            Assert.Equal(4, a.Gorevler[0].HaftaGunu);
            Assert.Equal("22:30", a.Gorevler[0].Saat);
            // Saving stamps the task's start date with today's date.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), a.Gorevler[0].GorevBaslangic);

            // A fresh form must read everything back from the saved file.
            using (AnaForm f = new AnaForm())
            {
                f.Show();
                MenuButon[] menu = Ortam.Alan<MenuButon[]>(f, "menuler");
                Ortam.Tikla(menu[1]);
                Assert.Equal("http://127.0.0.1:5001", Ortam.Alan<TextBox>(f, "txtSunucu").Text);
                Ortam.Tikla(menu[3]);
                Assert.Equal("Gece yedeği", Ortam.Alan<TextBox>(f, "txtAd").Text);
                // The weekday box is visible only because the reloaded frequency is weekly.
                Assert.True(Ortam.Alan<ComboBox>(f, "cmbHaftaGunu").Visible);
            }
        }
    }
}
