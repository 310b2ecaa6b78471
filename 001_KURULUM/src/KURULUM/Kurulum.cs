/*
 * Runs a six-step setup wizard: welcome, license agreement, install password check, target folder,
 * installation and finish. One page index, sayfa, drives everything. Goster shows the matching
 * panel and repaints the left step strip, DurumGuncelle sets the buttons from that index, and
 * Ileri decides per page whether to check the password, start installing or close. The
 * installation runs on a background thread that calls Islem.Kur and passes progress and the
 * outcome back to the UI thread with BeginInvoke. The closing handler reads the same index and the
 * kuruldu flag to block closing or ask for confirmation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GalmeLia
{
    // ZalleBex 3.0 Kurulum Sihirbazı
    internal class Sihirbaz : Form
    {
        /// <summary>
        /// The order must match the sayfalar array, because SolCiz highlights the entry whose index
        /// equals sayfa and ticks every entry below it.
        /// </summary>
        private static readonly string[] adimAdlari =
        {
            "Hoş geldiniz", "Lisans sözleşmesi", "Lisans doğrulama", "Kurulum yeri", "Kurulum", "Tamamlandı"
        };

        /// <summary>
        /// The panel indexes are fixed by the array built in the constructor. Other code uses the
        /// literal numbers 1 (agreement), 2 (password), 3 (folder), 4 (installing) and 5
        /// (finished).
        /// </summary>
        private Panel[] sayfalar;
        /// <summary>
        /// Index of the visible page. Ileri also sets it to 6 just before closing, which is outside
        /// every range that FormClosing checks.
        /// </summary>
        private int sayfa;
        private Buton btnGeri;
        private Buton btnIleri;
        private Buton btnIptal;
        private Label lblAdimlar;
        private CheckBox chkKabul;
        private CheckBox chkMasaustu;
        private CheckBox chkMenu;
        private CheckBox chkBaslat;
        private TextBox txtSifre;
        private TextBox txtKlasor;
        private Label lblSifreHata;
        private Label lblDurum;
        private ProgressBar pb;
        /// <summary>
        /// Set after a successful install, after a failed one, and when Bitir is pressed.
        /// FormClosing reads it to decide whether the form may close while sayfa is 4.
        /// </summary>
        private bool kuruldu;

        public Sihirbaz()
        {
            Text = "ZalleBex 3.0 Kurulum";
            Font = new Font("Segoe UI", 9.75f);
            ClientSize = new Size(760, 480);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            try
            {
                // Any exception from reading the executable's icon is swallowed, so the form still
                // opens with the default icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            // Sol şerit: logo ve adımlar
            Panel sol = new Panel();
            sol.Dock = DockStyle.Left;
            sol.Width = 230;
            sol.BackColor = Sabit.Koyu;
            sol.Paint += SolCiz;
            // The visible step list is painted by SolCiz, and this label stays hidden.
            lblAdimlar = new Label();
            lblAdimlar.Visible = false;
            sol.Controls.Add(lblAdimlar);

            // Alt şerit: düğmeler
            Panel alt = new Panel();
            alt.Dock = DockStyle.Bottom;
            alt.Height = 64;
            alt.BackColor = Color.FromArgb(249, 250, 251);
            alt.Paint += (s, e) =>
            {
                using (Pen kalem = new Pen(Sabit.Cizgi))
                    e.Graphics.DrawLine(kalem, 0, 0, alt.Width, 0);
            };
            btnIptal = new Buton("İptal", false);
            btnGeri = new Buton("< Geri", false);
            btnIleri = new Buton("İleri >", true);
            alt.Controls.Add(btnIptal);
            alt.Controls.Add(btnGeri);
            alt.Controls.Add(btnIleri);
            // The buttons are kept right-aligned by recomputing their positions on every resize.
            // For example, at a strip width of 530 İleri sits at x=396, Geri at 276 and İptal at
            // 146.
            alt.Resize += (s, e) =>
            {
                btnIleri.Location = new Point(alt.Width - 134, 14);
                btnGeri.Location = new Point(alt.Width - 254, 14);
                btnIptal.Location = new Point(alt.Width - 384, 14);
            };
            btnIleri.Click += Ileri;
            btnGeri.Click += (s, e) =>
            {
                // The guard keeps the index from going below zero. DurumGuncelle also hides this
                // button on page 0 and from page 4 onward.
                if (sayfa > 0) Goster(sayfa - 1);
            };
            // Close raises FormClosing, so cancelling still goes through the confirmation prompt
            // there.
            btnIptal.Click += (s, e) => Close();

            // Sayfaların bulunduğu orta alan
            Panel icerik = new Panel();
            icerik.Dock = DockStyle.Fill;
            icerik.Padding = new Padding(36, 28, 36, 10);
            Controls.Add(icerik);
            Controls.Add(alt);
            Controls.Add(sol);

            // The order of this array defines the page indexes that the rest of the class tests
            // against.
            sayfalar = new Panel[] { SayfaHosgeldin(), SayfaSozlesme(), SayfaSifre(), SayfaKlasor(), SayfaKurulum(), SayfaBitti() };
            foreach (Panel p in sayfalar)
            {
                p.Dock = DockStyle.Fill;
                p.Visible = false;
                icerik.Controls.Add(p);
            }
            // Called only after every page exists, because DurumGuncelle reads chkKabul and
            // txtSifre, which the page builders create.
            Goster(0);

            // While installing (page 4) and before kuruldu is set, every close attempt, including
            // the window's close box, is cancelled without a message. Pages 0–3 ask for
            // confirmation, and pages 5 and 6 close without a question.
            FormClosing += (s, e) =>
            {
                if (sayfa == 4 && !kuruldu)
                {
                    e.Cancel = true;
                    return;
                }
                if (sayfa < 4 && MessageBox.Show(this, "Kurulumdan çıkmak istiyor musunuz?", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    e.Cancel = true;
            };
        }

        /// <summary>
        /// Paints the dark left strip: a logo badge, the title, one circle per step and a footer.
        /// Step i is drawn at y = 130 + 40·i, so the third step (i=2) lands at y=210.
        /// </summary>
        private void SolCiz(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;

            using (SolidBrush beyaz = new SolidBrush(Color.White))
                g.FillEllipse(beyaz, 24, 28, 52, 52);
            if (Sabit.Logo != null)
                g.DrawImage(Sabit.Logo, 26, 30, 48, 48);
            using (Font baslikFont = new Font("Segoe UI", 15f, FontStyle.Bold))
                g.DrawString("ZalleBex", baslikFont, Brushes.White, 86f, 30f);
            using (Font altFont = new Font("Segoe UI", 8.5f))
            using (SolidBrush gri = new SolidBrush(Color.FromArgb(156, 163, 175)))
                g.DrawString("Kurulum Sihirbazı", altFont, gri, 88f, 58f);

            int y = 130;
            for (int i = 0; i < adimAdlari.Length; i++)
            {
                bool aktif = i == sayfa;
                bool gecti = i < sayfa;
                // There are three states: the current step is white and bold, passed steps are
                // light grey with a check mark, and pending steps are dim.
                Color yaziRengi = aktif ? Color.White : gecti ? Color.FromArgb(209, 213, 219) : Color.FromArgb(107, 114, 128);

                using (SolidBrush dolgu = new SolidBrush(aktif ? Sabit.Kirmizi : gecti ? Color.FromArgb(55, 65, 81) : Sabit.Koyu))
                    g.FillEllipse(dolgu, 26, y, 24, 24);
                using (Pen cerceve = new Pen(aktif ? Sabit.Kirmizi : Color.FromArgb(75, 85, 99)))
                    g.DrawEllipse(cerceve, 26, y, 24, 24);
                using (Font noFont = new Font("Segoe UI", 8.5f, FontStyle.Bold))
                using (SolidBrush noFirca = new SolidBrush(yaziRengi))
                {
                    StringFormat ortala = new StringFormat();
                    ortala.Alignment = StringAlignment.Center;
                    ortala.LineAlignment = StringAlignment.Center;
                    // Passed steps show a tick instead of their number. Otherwise the 1-based
                    // number i+1 is centred in the 24-pixel circle.
                    g.DrawString(gecti ? "✓" : (i + 1).ToString(), noFont, noFirca, new RectangleF(26f, y, 24f, 24f), ortala);
                }
                using (Font adFont = new Font("Segoe UI", 9.75f, aktif ? FontStyle.Bold : FontStyle.Regular))
                using (SolidBrush adFirca = new SolidBrush(yaziRengi))
                    g.DrawString(adimAdlari[i], adFont, adFirca, 60f, y + 2);
                y += 40;
            }

            // The footer is placed 50 pixels above the bottom of the strip, using the painted
            // control's own height so it follows any resize.
            using (Font kunyeFont = new Font("Segoe UI", 8f))
            using (SolidBrush kunyeFirca = new SolidBrush(Color.FromArgb(107, 114, 128)))
                g.DrawString("Lanledex Teknoloji\r\nwww.yedekdestek.example", kunyeFont, kunyeFirca, 24f, ((Control)sender).Height - 50);
        }

        /// <summary>
        /// Adds a bold title at y=0 and a grey subtitle at y=36 to the page. Each page then places
        /// its own controls from about y=72 downward. The returned title label is ignored by every
        /// caller shown.
        /// </summary>
        private static Label Baslik(Panel p, string s, string alt)
        {
            Label baslik = new Label();
            baslik.Text = s;
            baslik.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            baslik.ForeColor = Sabit.Yazi;
            baslik.SetBounds(0, 0, 480, 34);
            p.Controls.Add(baslik);

            Label aciklama = new Label();
            aciklama.Text = alt;
            aciklama.ForeColor = Sabit.Soluk;
            aciklama.SetBounds(0, 36, 480, 40);
            p.Controls.Add(aciklama);
            return baslik;
        }

        private Panel SayfaHosgeldin()
        {
            Panel p = new Panel();
            Baslik(p, "ZalleBex kurulumuna hoş geldiniz", "Bu sihirbaz ZalleBex 3.0 programını bilgisayarınıza kuracak.");

            Label metin = new Label();
            metin.SetBounds(0, 90, 470, 225);
            metin.ForeColor = Sabit.Yazi;
            metin.Text = "ZalleBex ile:\r\n\r\n•  SQL Server veritabanlarınızı\r\n•  Seçtiğiniz klasörleri\r\n\r\n" +
                         "otomatik olarak Lanledex Teknoloji yedekleme sunucusuna (Synology NAS) gönderebilirsiniz.\r\n\r\n" +
                         "Kuruluma devam etmek için Lanledex Teknoloji'den aldığınız lisans şifresine ihtiyacınız olacak.\r\n\r\n" +
                         "Devam etmek için İleri'ye tıklayın.";
            p.Controls.Add(metin);

            // This link opens YoneticiGiris, the password-gated path to the admin settings window.
            LinkLabel yonetici = new LinkLabel();
            yonetici.Text = "⚙  Yönetici ayarları (Lanledex Teknoloji)";
            yonetici.SetBounds(0, 330, 300, 24);
            yonetici.LinkColor = Sabit.Soluk;
            yonetici.ActiveLinkColor = Sabit.Kirmizi;
            yonetici.Font = new Font("Segoe UI", 9f);
            yonetici.LinkClicked += (s, e) => YoneticiGiris();
            p.Controls.Add(yonetici);
            return p;
        }

        private Panel SayfaSozlesme()
        {
            Panel p = new Panel();
            Baslik(p, "Lisans sözleşmesi", "Lütfen aşağıdaki sözleşmeyi okuyun.");

            TextBox sozlesme = new TextBox();
            sozlesme.Multiline = true;
            sozlesme.ReadOnly = true;
            sozlesme.ScrollBars = ScrollBars.Vertical;
            sozlesme.BackColor = Color.FromArgb(249, 250, 251);
            sozlesme.SetBounds(0, 72, 470, 210);
            sozlesme.Font = new Font("Segoe UI", 9f);
            sozlesme.Text =
                "ZALLEBEX SON KULLANICI LİSANS SÖZLEŞMESİ\r\n\r\n" +
                "1. Bu yazılım Lanledex Teknoloji'ye aittir. Yalnızca Lanledex Teknoloji tarafından lisans şifresi verilen işletmeler tarafından kullanılabilir.\r\n\r\n" +
                "2. Lisans, yazılımın sözleşmeyi kabul eden işletmenin bilgisayarlarında kullanılmasına izin verir. Yazılım kopyalanamaz, satılamaz, kiralanamaz, üzerinde değişiklik yapılamaz ve tersine mühendislik uygulanamaz.\r\n\r\n" +
                "3. Kurulum şifresi gizlidir ve üçüncü kişilerle paylaşılamaz.\r\n\r\n" +
                "4. Yazılım, verilerinizin bir kopyasını Lanledex Teknoloji yedekleme sunucusundaki size ait hesaba gönderir. Hesap bilgilerinizin gizliliğinden kullanıcı sorumludur.\r\n\r\n" +
                "5. Yedeklerin düzenli olarak alındığının ve geri yüklenebilir olduğunun kontrol edilmesi kullanıcının sorumluluğundadır. Lanledex Teknoloji, yedeklerin alınamamasından veya veri kaybından doğabilecek dolaylı zararlardan sorumlu tutulamaz.\r\n\r\n" +
                "6. Lanledex Teknoloji bu sözleşmeyi ve yazılımı önceden bildirimde bulunarak güncelleyebilir.\r\n\r\n" +
                "Destek: www.yedekdestek.example";
            p.Controls.Add(sozlesme);

            chkKabul = new CheckBox();
            chkKabul.Text = "Lisans sözleşmesini okudum ve kabul ediyorum";
            chkKabul.SetBounds(0, 294, 470, 26);
            // Ticking or unticking re-evaluates DurumGuncelle, which enables İleri on page 1 only
            // while this box is checked.
            chkKabul.CheckedChanged += (s, e) => DurumGuncelle();
            p.Controls.Add(chkKabul);
            return p;
        }

        private Panel SayfaSifre()
        {
            Panel p = new Panel();
            Baslik(p, "Lisans doğrulama", "Lanledex Teknoloji'den aldığınız kurulum şifresini girin.");

            Label etiket = new Label();
            etiket.Text = "Kurulum şifresi";
            etiket.SetBounds(0, 100, 200, 22);
            p.Controls.Add(etiket);

            txtSifre = new TextBox();
            txtSifre.UseSystemPasswordChar = true;
            txtSifre.Font = new Font("Segoe UI", 12f);
            txtSifre.SetBounds(0, 126, 320, 30);
            // Editing clears any earlier error message and re-evaluates the buttons, so İleri
            // becomes enabled as soon as the field is non-empty.
            txtSifre.TextChanged += (s, e) =>
            {
                lblSifreHata.Text = "";
                DurumGuncelle();
            };
            // Enter is routed through Ileri with null arguments. SuppressKeyPress stops the key
            // from reaching the text box, and Ileri's own enabled check makes Enter do nothing
            // while the field is empty.
            txtSifre.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    Ileri(null, null);
                }
            };
            p.Controls.Add(txtSifre);

            CheckBox goster = new CheckBox();
            goster.Text = "Şifreyi göster";
            goster.SetBounds(0, 166, 200, 24);
            // The password field is shown unmasked only while this box is checked.
            goster.CheckedChanged += (s, e) => txtSifre.UseSystemPasswordChar = !goster.Checked;
            p.Controls.Add(goster);

            lblSifreHata = new Label();
            lblSifreHata.ForeColor = Sabit.Kirmizi;
            lblSifreHata.SetBounds(0, 200, 470, 44);
            p.Controls.Add(lblSifreHata);

            LinkLabel unuttum = new LinkLabel();
            unuttum.Text = "Şifremi unuttum";
            unuttum.SetBounds(220, 168, 120, 22);
            unuttum.LinkColor = Sabit.Kirmizi;
            unuttum.ActiveLinkColor = Sabit.KirmiziKoyu;
            unuttum.LinkClicked += (s, e) => SifremiUnuttum();
            p.Controls.Add(unuttum);
            return p;
        }

        /// <summary>
        /// Sends the current install password to the configured mail address. It first requires all
        /// four settings to be non-empty, and otherwise only shows a contact message, with the
        /// phone number added when one is set. It then asks for confirmation while showing the
        /// address masked by KurulumAyar.Maskele. A send failure is reported in a warning box
        /// instead of propagating, and the finally block restores the cursor in either case.
        /// </summary>
        private void SifremiUnuttum()
        {
            KurulumAyar ayar = KurulumAyar.Mevcut;
            bool tanimli = ayar.Mail.Length > 0 && ayar.GmailAdres.Length > 0 && ayar.GmailSifre.Length > 0 && ayar.Sifre.Length > 0;
            if (!tanimli)
            {
                MessageBox.Show(this,
                    "Bu kurulum dosyasında şifre kurtarma maili tanımlanmamış.\r\n\r\nLütfen Lanledex Teknoloji ile iletişime geçin" +
                    (ayar.Telefon.Length > 0 ? " (" + ayar.Telefon + ")" : "") + ".",
                    "Şifremi unuttum", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            if (MessageBox.Show(this, "Kurulum şifresi kayıtlı mail adresine gönderilsin mi?\r\n\r\n" + KurulumAyar.Maskele(ayar.Mail),
                    "Şifremi unuttum", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            Cursor = Cursors.WaitCursor;
            try
            {
                try
                {
                    ayar.MailGonder("ZalleBex kurulum şifreniz",
                        "Merhaba,\r\n\r\nZalleBex kurulum şifresi istendi.\r\n\r\nKurulum şifresi: " + ayar.Sifre +
                        "\r\n\r\nİsteyen bilgisayar: " + Environment.MachineName +
                        "\r\nTarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") +
                        "\r\n\r\nBu isteği siz yapmadıysanız, Yönetici Ayarları'ndan kurulum şifresini değiştirin.\r\n\r\nLanledex Teknoloji");
                    MessageBox.Show(this,
                        "Şifre " + KurulumAyar.Maskele(ayar.Mail) + " adresine gönderildi. Gelen kutunuzu (ve gereksiz klasörünü) kontrol edin.",
                        "Şifremi unuttum", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        "Mail gönderilemedi (" + ex.Message + ").\r\n\r\nİnternet bağlantısını kontrol edin" +
                        (ayar.Telefon.Length > 0 ? " veya Lanledex Teknoloji'yi arayın: " + ayar.Telefon : "") + ".",
                        "Şifremi unuttum", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Builds a small modal login dialog. Only the Giriş button or Enter (through AcceptButton)
        /// returns OK, so closing the dialog any other way exits early. The entered text is checked
        /// with Sabit.SifreDogru, the same check used on page 2. A match opens YoneticiPenceresi
        /// with that same text.
        /// </summary>
        private void YoneticiGiris()
        {
            Form giris = new Form();
            giris.Text = "Yönetici girişi";
            giris.Font = new Font("Segoe UI", 9.75f);
            giris.ClientSize = new Size(340, 140);
            giris.FormBorderStyle = FormBorderStyle.FixedDialog;
            giris.MaximizeBox = giris.MinimizeBox = false;
            giris.StartPosition = FormStartPosition.CenterParent;
            giris.BackColor = Color.White;

            Label etiket = new Label();
            etiket.Text = "Mevcut kurulum şifresi";
            etiket.SetBounds(20, 16, 300, 22);
            giris.Controls.Add(etiket);

            TextBox sifre = new TextBox();
            sifre.UseSystemPasswordChar = true;
            sifre.SetBounds(20, 42, 300, 26);
            giris.Controls.Add(sifre);

            Buton tamam = new Buton("Giriş", true);
            tamam.SetBounds(210, 88, 110, 34);
            giris.Controls.Add(tamam);
            giris.AcceptButton = tamam;
            // Setting DialogResult on the button makes a click close the dialog with OK without a
            // Click handler.
            tamam.DialogResult = DialogResult.OK;

            if (giris.ShowDialog(this) != DialogResult.OK) return;
            if (!Sabit.SifreDogru(sifre.Text))
            {
                MessageBox.Show(this, "Şifre hatalı.", "Yönetici ayarları", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            new YoneticiPenceresi(sifre.Text).ShowDialog(this);
        }

        private Panel SayfaKlasor()
        {
            Panel p = new Panel();
            Baslik(p, "Kurulum yeri", "ZalleBex'in kurulacağı klasörü seçin.");

            txtKlasor = new TextBox();
            txtKlasor.SetBounds(0, 96, 360, 28);
            // Prefills the folder of an existing installation when Islem.KuruluKlasor returns one;
            // otherwise it uses the default folder.
            txtKlasor.Text = Islem.KuruluKlasor() ?? Sabit.VarsayilanKlasor;
            p.Controls.Add(txtKlasor);

            Buton gozat = new Buton("Gözat...", false);
            gozat.SetBounds(370, 93, 100, 32);
            p.Controls.Add(gozat);
            gozat.Click += (s, e) =>
            {
                FolderBrowserDialog secici = new FolderBrowserDialog();
                if (secici.ShowDialog(this) == DialogResult.OK)
                    txtKlasor.Text = Path.Combine(secici.SelectedPath, "ZalleBex");
            };

            chkMasaustu = new CheckBox();
            chkMasaustu.Text = "Masaüstüne kısayol oluştur";
            chkMasaustu.Checked = true;
            chkMasaustu.SetBounds(0, 148, 400, 26);
            p.Controls.Add(chkMasaustu);

            chkMenu = new CheckBox();
            chkMenu.Text = "Başlat menüsüne ekle";
            chkMenu.Checked = true;
            chkMenu.SetBounds(0, 178, 400, 26);
            p.Controls.Add(chkMenu);

            Label bilgi = new Label();
            bilgi.ForeColor = Sabit.Soluk;
            bilgi.SetBounds(0, 222, 470, 60);
            p.Controls.Add(bilgi);
            // The hint differs between an update of an existing installation and a fresh install.
            bilgi.Text = Islem.KuruluKlasor() != null
                ? "ZalleBex bu bilgisayarda zaten kurulu. Kurulum programı güncelleyecek; ayarlarınız ve otomatik yedek görevi korunur."
                : "Ayarlar ve kayıtlar " + Sabit.AyarKlasoru + " klasöründe tutulur.";
            return p;
        }

        private Panel SayfaKurulum()
        {
            Panel p = new Panel();
            Baslik(p, "Kuruluyor", "Lütfen bekleyin, ZalleBex kuruluyor.");

            // The progress bar and lblDurum are updated only from Kur's worker thread, through
            // BeginInvoke.
            pb = new ProgressBar();
            pb.SetBounds(0, 110, 470, 14);
            p.Controls.Add(pb);

            lblDurum = new Label();
            lblDurum.ForeColor = Sabit.Soluk;
            lblDurum.SetBounds(0, 134, 470, 24);
            p.Controls.Add(lblDurum);
            return p;
        }

        private Panel SayfaBitti()
        {
            Panel p = new Panel();
            Baslik(p, "Kurulum tamamlandı", "ZalleBex bilgisayarınıza başarıyla kuruldu.");

            Label metin = new Label();
            metin.SetBounds(0, 90, 470, 130);
            metin.ForeColor = Sabit.Yazi;
            metin.Text = "İlk kullanımda:\r\n\r\n" +
                         "1.  NAS Bağlantısı sayfasında işletmenizin kullanıcı adı ve şifresini girin.\r\n" +
                         "2.  Yedeklenecek veritabanlarını ve klasörleri seçin.\r\n" +
                         "3.  Zamanlama sayfasından otomatik yedeği açıp Ayarları Kaydet'e basın.";
            p.Controls.Add(metin);

            // Ileri reads this box on page 5 to decide whether to launch the installed program
            // before closing.
            chkBaslat = new CheckBox();
            chkBaslat.Text = "ZalleBex'i şimdi başlat";
            chkBaslat.Checked = true;
            chkBaslat.SetBounds(0, 226, 400, 26);
            p.Controls.Add(chkBaslat);
            return p;
        }

        /// <summary>
        /// Sets sayfa first, because DurumGuncelle and the left strip's painting both read it. Only
        /// panel i stays visible. The left-docked control is invalidated so the step highlight is
        /// repainted.
        /// </summary>
        private void Goster(int i)
        {
            sayfa = i;
            for (int n = 0; n < sayfalar.Length; n++)
                sayfalar[n].Visible = n == i;
            DurumGuncelle();
            foreach (Control c in Controls)
            {
                if (c.Dock == DockStyle.Left) c.Invalidate();
            }
            // Puts focus on the password field on page 2, so typing and Enter work without a
            // click.
            if (i == 2) txtSifre.Focus();
        }

        /// <summary>
        /// Button rules by page: Geri is visible on pages 1–3, and İptal on pages 0–3. İleri reads
        /// "Kur" on page 3 and "Bitir" on page 5. It is disabled on page 4, on page 1 until the
        /// agreement is ticked, and on page 2 until the password is non-empty.
        /// </summary>
        private void DurumGuncelle()
        {
            btnGeri.Visible = sayfa > 0 && sayfa < 4;
            btnIptal.Visible = sayfa < 4;
            btnIleri.Text = sayfa == 3 ? "Kur" : sayfa == 5 ? "Bitir" : "İleri >";
            btnIleri.Enabled = sayfa != 4 && (sayfa == 1 ? chkKabul.Checked : sayfa == 2 ? txtSifre.Text.Length > 0 : true);
        }

        private void Ileri(object sender, EventArgs e)
        {
            // This check is needed because the Enter handler calls Ileri directly, bypassing the
            // button's disabled state.
            if (!btnIleri.Enabled) return;

            // A wrong password keeps the wizard on page 2, shows the error and selects the text so
            // the user can retype over it.
            if (sayfa == 2 && !Sabit.SifreDogru(txtSifre.Text))
            {
                lblSifreHata.Text = "Kurulum şifresi hatalı. Lütfen Lanledex Teknoloji ile iletişime geçin.";
                txtSifre.SelectAll();
                txtSifre.Focus();
                return;
            }
            // On the folder page, Ileri starts the installation instead of advancing. Kur switches
            // to page 4 itself.
            if (sayfa == 3)
            {
                Kur();
                return;
            }
            if (sayfa == 5)
            {
                if (chkBaslat.Checked)
                {
                    try
                    {
                        // The installed executable is opened through explorer.exe. The path is
                        // quoted so spaces survive, and any failure is ignored so the wizard still
                        // closes.
                        Process.Start("explorer.exe", "\"" + Path.Combine(txtKlasor.Text.Trim(), "ZalleBex.exe") + "\"");
                    }
                    catch
                    {
                    }
                }
                kuruldu = true;
                // Moving to index 6 skips both the page-4 and the below-4 checks in FormClosing,
                // so the wizard closes with no prompt.
                sayfa = 6;
                Close();
                return;
            }
            Goster(sayfa + 1);
        }

        /// <summary>
        /// Reads the folder and checkbox values on the UI thread before starting the worker,
        /// because the worker touches controls only through BeginInvoke.
        /// </summary>
        private void Kur()
        {
            string klasor = txtKlasor.Text.Trim();
            bool masaustu = chkMasaustu.Checked;
            bool menu = chkMenu.Checked;
            // Switching to page 4 hides Geri and İptal and disables İleri. From here FormClosing
            // refuses to close the form until kuruldu is set.
            Goster(4);

            Thread kurulumIsi = new Thread(() =>
            {
                try
                {
                    // The callback receives a percentage and a message and queues both onto the UI
                    // thread. The percentage must fit the progress bar's default range of 0–100,
                    // or setting pb.Value throws. The worker then pauses 250 ms after each report,
                    // so each message stays on screen briefly.
                    Islem.Kur(klasor, masaustu, menu, (yuzde, mesaj) =>
                    {
                        BeginInvoke(new Action(() =>
                        {
                            pb.Value = yuzde;
                            lblDurum.Text = mesaj;
                        }));
                        Thread.Sleep(250);
                    });
                    // On success, kuruldu is set before moving to page 5, so closing from the
                    // finish page is never blocked.
                    BeginInvoke(new Action(() =>
                    {
                        kuruldu = true;
                        Goster(5);
                    }));
                }
                catch (Exception ex)
                {
                    // On failure, the error is shown, kuruldu is set so the form is not locked,
                    // and the wizard returns to the folder page to retry. Closing from there asks
                    // for confirmation again.
                    BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(this, "Kurulum başarısız:\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        kuruldu = true;
                        Goster(3);
                    }));
                }
            });
            // As a background thread, the worker does not keep the process alive once the form
            // closes.
            kurulumIsi.IsBackground = true;
            kurulumIsi.Start();
        }
    }
}
