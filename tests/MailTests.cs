extern alias kurulum;
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using kurulum::GalmeLia;
using Xunit;

namespace Tests
{
    public class MailTests : IDisposable
    {
        /// <summary>
        /// A local Python SMTP server that accepts only this account and stores each accepted mail
        /// as an .eml file under Kok.
        /// </summary>
        readonly Sunucu smtp = new Sunucu("/usr/bin/python3", "smtp.py", "--account gonderen@gmail.example:uygulama");

        public void Dispose()
        {
            smtp.Dispose();
        }

        KurulumAyar Ayar(string gmailSifre)
        {
            KurulumAyar a = new KurulumAyar();
            a.Sifre = "K-2026";
            a.Mail = "muhasebe@firma.example";
            a.GmailAdres = "gonderen@gmail.example";
            a.GmailSifre = gmailSifre;
            a.SmtpSunucu = "localhost";
            a.SmtpPort = smtp.Port;
            return a;
        }

        [Fact]
        public void KurtarmaMailiGonderilirVeGeriOkunur()
        {
            Ayar("uygulama").MailGonder("ZalleBex kurulum şifreniz", "Kurulum şifresi: K-2026\r\nİsteyen bilgisayar: " + Environment.MachineName);
            string eml = File.ReadAllText(Directory.GetFiles(smtp.Kok, "*.eml").Single()).Replace("\r\n", "\n");
            Assert.Contains("To: muhasebe@firma.example\n", eml);
            Assert.Contains("Content-Transfer-Encoding: base64\n", eml);
            // The body follows the first blank line and is base64 UTF-8, so Turkish characters
            // survive.
            string govde = Encoding.UTF8.GetString(Convert.FromBase64String(eml.Substring(eml.IndexOf("\n\n") + 2).Trim()));
            Assert.Contains("Kurulum şifresi: K-2026", govde);
            Assert.Contains(Environment.MachineName, govde);
        }

        [Fact]
        public void YanlisGmailSifresiHataOlarakDoner()
        {
            // A wrong password must surface as SmtpException carrying the 535
            // authentication-failure reply, with no mail stored.
            SmtpException hata = Assert.Throws<SmtpException>(() => Ayar("yanlis").MailGonder("konu", "govde"));
            Assert.Contains("535", hata.Message);
            Assert.Empty(Directory.GetFiles(smtp.Kok, "*.eml"));
        }
    }
}
