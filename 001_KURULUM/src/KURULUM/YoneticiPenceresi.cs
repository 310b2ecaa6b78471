/*
 * A modal dialog for editing the installer settings. It builds five labelled text boxes 40 pixels
 * apart, filled from KurulumAyar.Mevcut, except the password, which the caller passes in. Save
 * copies the boxes into that shared instance and writes the XML. The dialog closes with OK only
 * when the write succeeds; otherwise it shows the error and stays open.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalmeLia
{
    // ---- Yönetici ayarları: kurulum şifresi ve şifre kurtarma maili ----
    internal class YoneticiPenceresi : Form
    {
        internal TextBox txtSifre;
        internal TextBox txtMail;
        internal TextBox txtGmailAdres;
        internal TextBox txtGmailSifre;
        internal TextBox txtTelefon;

        public YoneticiPenceresi(string sifre)
        {
            KurulumAyar ayar = KurulumAyar.Mevcut;
            Text = "Yönetici ayarları";
            Font = new Font("Segoe UI", 9.75f);
            ClientSize = new Size(440, 290);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;

            // The password field shows the value passed in rather than ayar.Sifre, so the caller
            // decides what is prefilled.
            txtSifre = Alan("Kurulum şifresi", sifre, 16);
            txtMail = Alan("Şifre kurtarma maili", ayar.Mail, 56);
            txtGmailAdres = Alan("Gönderen Gmail adresi", ayar.GmailAdres, 96);
            txtGmailSifre = Alan("Gmail uygulama şifresi", ayar.GmailSifre, 136);
            txtGmailSifre.UseSystemPasswordChar = true;
            txtTelefon = Alan("Destek telefonu", ayar.Telefon, 176);

            Buton kaydet = new Buton("Kaydet", true);
            kaydet.Location = new Point(310, 236);
            kaydet.Click += (s, e) =>
            {
                try
                {
                    // DialogResult is set only after Kaydet returns, so an exception leaves the
                    // dialog open and the user's input intact.
                    Kaydet();
                    DialogResult = DialogResult.OK;
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(this, "Ayarlar kaydedilemedi: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            };
            Controls.Add(kaydet);
            Buton iptal = new Buton("İptal", false);
            iptal.Location = new Point(190, 236);
            // Setting DialogResult on the button makes it close the dialog with Cancel without a
            // handler, and nothing is saved.
            iptal.DialogResult = DialogResult.Cancel;
            Controls.Add(iptal);
            AcceptButton = kaydet;
            CancelButton = iptal;
        }

        private TextBox Alan(string etiket, string deger, int y)
        {
            Label l = new Label();
            l.Text = etiket;
            l.ForeColor = Sabit.Yazi;
            // The label sits 4 pixels below the text box's top so its text lines up with the box's
            // text.
            l.SetBounds(20, y + 4, 170, 22);
            Controls.Add(l);
            TextBox t = new TextBox();
            t.Text = deger;
            t.SetBounds(194, y, 226, 26);
            Controls.Add(t);
            return t;
        }

        internal void Kaydet()
        {
            KurulumAyar ayar = KurulumAyar.Mevcut;
            // The passwords are stored exactly as typed, while the addresses and phone are
            // trimmed. The changes go into the shared Mevcut instance before the write, so they
            // stay in memory even if the write throws.
            ayar.Sifre = txtSifre.Text;
            ayar.Mail = txtMail.Text.Trim();
            ayar.GmailAdres = txtGmailAdres.Text.Trim();
            ayar.GmailSifre = txtGmailSifre.Text;
            ayar.Telefon = txtTelefon.Text.Trim();
            ayar.Kaydet();
        }
    }
}
