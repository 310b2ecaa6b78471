/*
 * Holds the installer settings, stored as KurulumAyar.xml next to the running assembly through
 * XmlSerializer, whose serialized members are the public fields. Mevcut loads the file once and
 * caches it, so changes made through it are seen by Sabit.SifreDogru and the admin window until
 * Kaydet writes them back. Yukle falls back to defaults when the file is missing or unreadable.
 * MailGonder sends from GmailAdres to Mail over SMTP with TLS, using the stored credentials.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml.Serialization;

namespace GalmeLia
{
    // ---- Kurulum.exe yanındaki ayar dosyası: kurulum şifresi ve şifre kurtarma maili ----
    public class KurulumAyar
    {
        public string Sifre = "";
        public string Mail = "";
        public string GmailAdres = "";
        public string GmailSifre = "";
        public string Telefon = "";
        public string SmtpSunucu = "smtp.gmail.com";
        public int SmtpPort = 587;

        private static KurulumAyar mevcut;

        public static KurulumAyar Mevcut
        {
            get
            {
                // The first access loads the file. Every later access returns the same instance,
                // including any unsaved edits made to it.
                if (mevcut == null) mevcut = Yukle();
                return mevcut;
            }
        }

        public static string Dosya
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(KurulumAyar).Assembly.Location), "KurulumAyar.xml"); }
        }

        public static KurulumAyar Yukle()
        {
            try
            {
                if (File.Exists(Dosya))
                {
                    XmlSerializer x = new XmlSerializer(typeof(KurulumAyar));
                    using (FileStream f = File.OpenRead(Dosya))
                        return (KurulumAyar)x.Deserialize(f);
                }
            }
            catch
            {
            }
            // A missing or malformed file gives an all-default instance. It is not written back to
            // disk.
            return new KurulumAyar();
        }

        public void Kaydet()
        {
            XmlSerializer x = new XmlSerializer(typeof(KurulumAyar));
            using (FileStream f = File.Create(Dosya))
                x.Serialize(f, this);
        }

        // "ahmet@firma.com" -> "ah***@firma.com"
        public static string Maskele(string mail)
        {
            // When there is no '@', the whole string is treated as the local part. For example,
            // "abcdef" gives at=6, keeps "ab" and adds 4 stars, producing "ab****". An empty
            // string gives "***".
            int at = mail.IndexOf('@');
            if (at < 0) at = mail.Length;
            int acik = Math.Min(2, at);
            // At least three stars are always written, so a short local part such as "abc" (at=3,
            // acik=2) still becomes "ab***".
            return mail.Substring(0, acik) + new string('*', Math.Max(3, at - acik)) + mail.Substring(at);
        }

        // Gmail SMTP (587, STARTTLS) üzerinden kurtarma adresine mail gönderir
        public void MailGonder(string konu, string govde)
        {
            using (MailMessage m = new MailMessage(GmailAdres, Mail, konu, govde))
            using (SmtpClient c = new SmtpClient(SmtpSunucu, SmtpPort))
            {
                m.SubjectEncoding = Encoding.UTF8;
                m.BodyEncoding = Encoding.UTF8;
                c.EnableSsl = true;
                c.DeliveryMethod = SmtpDeliveryMethod.Network;
                c.UseDefaultCredentials = false;
                c.Credentials = new NetworkCredential(GmailAdres, GmailSifre);
                // The timeout is in milliseconds, so this is 30 seconds. A failed send throws to
                // the caller.
                c.Timeout = 30000;
                c.Send(m);
            }
        }
    }
}
