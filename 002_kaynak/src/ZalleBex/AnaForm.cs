/*
 * The ZalleBex main window: a sidebar with one button per page, a bottom strip with progress and a
 * Save button, and six pages built once in the constructor. Every page reads and writes the single
 * Ayarlar instance loaded at startup. Goster makes a page visible and calls Doldur, which refills
 * its controls from that instance. The yukleniyor flag stops change handlers from writing back
 * while a page is being filled. Backups run on a background thread through Motor, and progress and
 * log lines are marshalled back with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalleBex
{
    /// <summary>Ana pencere: yan menü ve sayfalar; tüm sayfalar aynı Ayarlar nesnesi üzerinde çalışır.</summary>
    internal class AnaForm : Form
    {
        /// <summary>
        /// Page titles, indexed the same as the sayfalar array, the menu buttons and the cases in
        /// Doldur.
        /// </summary>
        private static readonly string[] sayfaAdlari =
        {
            "Durum", "NAS Bağlantısı", "Yedeklenecekler", "Zamanlama", "Kalıcı Yedek", "Kayıtlar"
        };
        /// <summary>
        /// One icon string per page, in the same order as sayfaAdlari.
        /// </summary>
        private static readonly string[] ikonlar = { "\uE80F", "\uE968", "\uE8B7", "\uE787", "\uE72E", "\uE7C3" };

        private Ayarlar ayar;
        private Panel[] sayfalar;
        private MenuButon[] menuler;
        /// <summary>
        /// Index of the visible page. Doldur and the post-backup refresh use it to reload only that
        /// page.
        /// </summary>
        private int sayfa;
        /// <summary>
        /// Set while code fills controls, so that their Changed handlers return early instead of
        /// copying half-filled values into ayar or clearing a task's lists mid-fill.
        /// </summary>
        private bool yukleniyor;
        /// <summary>
        /// True while a backup thread runs. Calistir refuses a second run, and ButonlariAyarla
        /// disables the backup buttons.
        /// </summary>
        private bool calisiyor;
        private Label lblBaslik;
        private ProgressBar pb;
        private Label lblAdim;

        // Durum
        private FlowLayoutPanel durumListe;
        /// <summary>
        /// The Durum page's "Şimdi Yedekle" buttons, kept so ButonlariAyarla can enable or disable
        /// them. The list is rebuilt on every DurumYenile.
        /// </summary>
        private List<Button> durumButonlari = new List<Button>();
        // NAS Bağlantısı
        private TextBox txtSunucu;
        private TextBox txtKullanici;
        private TextBox txtSifre;
        private CheckBox chkSertifika;
        private CheckBox chkIlkYedek;
        // Yedeklenecekler
        private ComboBox cmbYedekGorev;
        private ComboBox cmbSqlSunucu;
        private RadioButton rbWindows;
        private RadioButton rbSqlKullanici;
        private TextBox txtSqlKullanici;
        private TextBox txtSqlSifre;
        private ListView lvDb;
        private Label lblDbHata;
        private ListBox lstKlasor;
        /// <summary>
        /// The result of the last successful database listing. It stays empty until the user asks
        /// for a listing.
        /// </summary>
        private List<DbBilgi> dbListesi = new List<DbBilgi>();
        // Zamanlama
        private ComboBox cmbGorev;
        private TextBox txtAd;
        private CheckBox chkZamanla;
        private ComboBox cmbSiklik;
        private ComboBox cmbHaftaGunu;
        private NumericUpDown numAyGunu;
        private DateTimePicker dtSaat;
        private NumericUpDown numSakla;
        private CheckBox chkKacan;
        private CheckBox chkUyandir;
        private Label lblHaftaGunu;
        private Label lblAyGunu;
        private Label lblSonraki;
        private DuzButon btnGorevSil;
        // Kalıcı Yedek
        private TextBox txtAciklama;
        private CheckedListBox clbKaliciDb;
        private CheckedListBox clbKaliciKlasor;
        private DuzButon btnKaliciAl;
        private ListView lvKalici;
        private Label lblKaliciHata;
        // Kayıtlar
        private TextBox txtLog;

        public AnaForm()
        {
            // All pages share this instance. Edits reach disk only through Kaydet.
            ayar = Ayarlar.Yukle();
            Text = "ZalleBex";
            Font = new Font(Tema.FontAdi, 9.75f);
            ClientSize = new Size(1000, 660);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Tema.Zemin;

            // Sol menü: logo ve sayfa düğmeleri
            Panel yan = new Panel();
            yan.Dock = DockStyle.Left;
            yan.Width = 220;
            yan.BackColor = Tema.Yan;
            menuler = new MenuButon[sayfaAdlari.Length];
            // The buttons are added in reverse index order and the logo panel after them. WinForms
            // docks the last-added control outermost, so the logo ends up at the top.
            for (int i = sayfaAdlari.Length - 1; i >= 0; i--)
            {
                int n = i;
                menuler[i] = new MenuButon(ikonlar[i], sayfaAdlari[i]);
                // n is a per-iteration copy, so each button opens its own page.
                menuler[i].Click += (s, e) => Goster(n);
                yan.Controls.Add(menuler[i]);
            }
            Panel logoAlan = new Panel();
            logoAlan.Dock = DockStyle.Top;
            logoAlan.Height = 96;
            logoAlan.Paint += (s, e) =>
            {
                if (Tema.Logo != null)
                    e.Graphics.DrawImage(Tema.Logo, 20, 24, 48, 48);
                using (Font f = new Font(Tema.FontAdi, 15f, FontStyle.Bold))
                    e.Graphics.DrawString("ZalleBex", f, Brushes.White, 76f, 34f);
            };
            yan.Controls.Add(logoAlan);

            // Alt şerit: ilerleme ve kaydet
            Panel alt = new Panel();
            alt.Dock = DockStyle.Bottom;
            alt.Height = 64;
            alt.BackColor = Tema.Kart;
            pb = new ProgressBar();
            pb.SetBounds(24, 14, 420, 12);
            alt.Controls.Add(pb);
            lblAdim = Etiket(alt, "", 24, 32, 560);
            lblAdim.ForeColor = Tema.Soluk;
            DuzButon btnKaydet = new DuzButon("Ayarları Kaydet", true);
            btnKaydet.Width = 170;
            // The button is re-anchored 194 pixels from the strip's right edge on every resize,
            // keeping it right-aligned.
            alt.Resize += (s, e) => btnKaydet.Location = new Point(alt.Width - 194, 14);
            btnKaydet.Click += (s, e) => KaydetTikla();
            alt.Controls.Add(btnKaydet);

            Panel icerik = new Panel();
            icerik.Dock = DockStyle.Fill;
            icerik.Padding = new Padding(24, 8, 24, 8);
            lblBaslik = new Label();
            lblBaslik.Dock = DockStyle.Top;
            lblBaslik.Height = 48;
            lblBaslik.Font = new Font(Tema.FontAdi, 16f, FontStyle.Bold);
            lblBaslik.ForeColor = Tema.Yazi;
            lblBaslik.TextAlign = ContentAlignment.MiddleLeft;

            // Building the pages assigns every control field that the fill methods use, so this
            // must happen before the Goster(0) below.
            sayfalar = new Panel[] { SayfaDurum(), SayfaNas(), SayfaYedeklenecekler(), SayfaZamanlama(), SayfaKalici(), SayfaKayitlar() };
            foreach (Panel p in sayfalar)
            {
                p.Dock = DockStyle.Fill;
                p.AutoScroll = true;
                p.Visible = false;
                icerik.Controls.Add(p);
            }
            // The title is added after the Fill-docked pages so it claims the top band first and
            // the pages fill the space below it.
            icerik.Controls.Add(lblBaslik);
            // The content panel is added before the bottom strip and the sidebar, so those two
            // take their edges first and the content fills what is left.
            Controls.Add(icerik);
            Controls.Add(alt);
            Controls.Add(yan);

            // Page 0 is shown and filled only after all pages exist.
            Goster(0);
        }

        private static Label Etiket(Control p, string s, int x, int y, int en)
        {
            Label l = new Label();
            l.Text = s;
            l.ForeColor = Tema.Yazi;
            l.SetBounds(x, y, en, 22);
            p.Controls.Add(l);
            return l;
        }

        private static T Ekle<T>(Control p, T c, int x, int y, int en, int boy) where T : Control
        {
            c.SetBounds(x, y, en, boy);
            p.Controls.Add(c);
            return c;
        }

        private static Kart KartEkle(Panel p, string baslik, int y, int boy)
        {
            Kart k = Ekle(p, new Kart(), 0, y, 700, boy);
            Label l = Etiket(k, baslik, 16, 12, 500);
            l.Font = new Font(Tema.FontAdi, 11f, FontStyle.Bold);
            return k;
        }

        private static CheckBox Kutu(Control p, string s, int x, int y, EventHandler degisti)
        {
            CheckBox c = Ekle(p, new CheckBox(), x, y, 600, 24);
            c.Text = s;
            c.CheckedChanged += degisti;
            return c;
        }

        private static DuzButon Buton(Control p, string s, bool ana, int x, int y, int en, Action tikla)
        {
            DuzButon b = Ekle(p, new DuzButon(s, ana), x, y, en, 36);
            b.Click += (o, e) => tikla();
            return b;
        }

        private static ListView Liste(Control p, int x, int y, int en, int boy, params string[] sutunlar)
        {
            ListView l = Ekle(p, new ListView(), x, y, en, boy);
            l.View = View.Details;
            l.FullRowSelect = true;
            foreach (string s in sutunlar)
                l.Columns.Add(s, sutunlar.Length == 2 ? en / 2 - 10 : s == sutunlar[0] ? 250 : 120);
            return l;
        }

        private static string Tarih(DateTime t)
        {
            // DateTime.MinValue marks "never" throughout this form and is shown as "-".
            return t == DateTime.MinValue ? "-" : t.ToString("dd.MM.yyyy HH:mm");
        }

        // ==================== SAYFALAR ====================

        private Panel SayfaDurum()
        {
            Panel p = new Panel();
            durumListe = new FlowLayoutPanel();
            durumListe.Dock = DockStyle.Fill;
            durumListe.FlowDirection = FlowDirection.TopDown;
            durumListe.WrapContents = false;
            durumListe.AutoScroll = true;
            p.Controls.Add(durumListe);
            return p;
        }

        /// <summary>
        /// Rebuilds one card per task from scratch each time, combining the task settings, the
        /// installed Windows tasks and each task's saved Durum.
        /// </summary>
        private void DurumYenile()
        {
            durumListe.Controls.Clear();
            durumButonlari.Clear();
            List<string> kurulu = Gorev.KuruluIdler();
            foreach (YedekGorevi g in ayar.Gorevler)
            {
                YedekGorevi gorev = g;
                // A task counts as scheduled only when it is enabled and its Id appears among the
                // tasks reported by Gorev.KuruluIdler. An enabled task that was never saved to
                // Windows instead shows the "press Save" hint.
                bool zamanli = g.Zamanla && kurulu.Contains(g.Id);
                Durum d = Durum.Yukle(g.Id);
                Kart k = new Kart();
                k.Size = new Size(700, 150);
                k.Margin = new Padding(0, 0, 0, 12);
                Label ad = Etiket(k, g.Ad, 16, 12, 500);
                ad.Font = new Font(Tema.FontAdi, 11f, FontStyle.Bold);
                Etiket(k, "Zamanlama: " + (zamanli ? g.SiklikMetni() : g.Zamanla ? "kurulmadı (Ayarları Kaydet'e basın)" : "otomatik yedek kapalı"), 16, 40, 500);
                Etiket(k, "Sonraki çalışma: " + (zamanli ? Tarih(g.SonrakiCalisma()) : "-"), 16, 62, 500);
                Etiket(k, "Son yedek: " + (d.SonYedek == DateTime.MinValue ? "henüz yok" : Tarih(d.SonYedek) + (d.Otomatik ? " (otomatik)" : " (elle)")), 16, 84, 500);
                // The result line is left empty until a first backup exists. The colour is green
                // only when the recorded error count is zero.
                Label sonuc = Etiket(k, d.SonYedek == DateTime.MinValue ? "" : d.Basari + " başarılı, " + d.Hata + " hatalı" + (d.Ozet.Length > 0 ? " - " + d.Ozet : ""), 16, 106, 660);
                sonuc.ForeColor = d.Hata == 0 ? Tema.Yesil : Tema.Kirmizi;
                // The lambda captures the local copy gorev, so each card runs its own task.
                DuzButon b = Buton(k, "Şimdi Yedekle", true, 530, 12, 150, () => Calistir(gorev.Ad + " yedekleniyor...", m => m.Calistir(ayar, gorev)));
                // Cards rebuilt during a run start disabled, matching ButonlariAyarla.
                b.Enabled = !calisiyor;
                durumButonlari.Add(b);
                durumListe.Controls.Add(k);
            }
        }

        private Panel SayfaNas()
        {
            Panel p = new Panel();
            Kart k = KartEkle(p, "Synology NAS", 0, 300);
            Etiket(k, "Sunucu adresi", 16, 48, 200);
            txtSunucu = Ekle(k, new TextBox(), 220, 46, 440, 26);
            Etiket(k, "Kullanıcı adı", 16, 84, 200);
            txtKullanici = Ekle(k, new TextBox(), 220, 82, 260, 26);
            Etiket(k, "Şifre", 16, 120, 200);
            txtSifre = Ekle(k, new TextBox(), 220, 118, 260, 26);
            txtSifre.UseSystemPasswordChar = true;
            // Any field change copies all five values back into ayar, re-encrypting the password
            // each time, so ayar always mirrors the whole card.
            EventHandler al = (s, e) =>
            {
                // Skipped while NasDoldur writes the controls, so filling the fields does not
                // re-encrypt the password or save half-filled values.
                if (yukleniyor) return;
                ayar.Sunucu = txtSunucu.Text.Trim();
                ayar.Kullanici = txtKullanici.Text.Trim();
                ayar.SifreEnc = Guvenlik.Sifrele(txtSifre.Text);
                ayar.SertifikaYoksay = chkSertifika.Checked;
                ayar.IlkYedekSakla = chkIlkYedek.Checked;
            };
            chkSertifika = Kutu(k, "NAS sertifikasını doğrulama (kendinden imzalı sertifika)", 16, 164, al);
            chkIlkYedek = Kutu(k, "Her kaynağın ilk yedeğini kalıcı olarak sakla (Kalici/Ilk_Yedekler)", 16, 194, al);
            txtSunucu.TextChanged += al;
            txtKullanici.TextChanged += al;
            txtSifre.TextChanged += al;
            return p;
        }

        private void NasDoldur()
        {
            yukleniyor = true;
            txtSunucu.Text = ayar.Sunucu;
            txtKullanici.Text = ayar.Kullanici;
            txtSifre.Text = Guvenlik.Coz(ayar.SifreEnc);
            chkSertifika.Checked = ayar.SertifikaYoksay;
            chkIlkYedek.Checked = ayar.IlkYedekSakla;
            yukleniyor = false;
        }

        private Panel SayfaYedeklenecekler()
        {
            Panel p = new Panel();
            Etiket(p, "Görev", 0, 6, 60);
            cmbYedekGorev = Ekle(p, new ComboBox(), 64, 2, 300, 26);
            cmbYedekGorev.DropDownStyle = ComboBoxStyle.DropDownList;
            // Changing the selected task reloads the page for that task. This is ignored while
            // GorevKutusuDoldur rebuilds the combo.
            cmbYedekGorev.SelectedIndexChanged += (s, e) => { if (!yukleniyor) YedeklenecekDoldur(); };

            Kart k = KartEkle(p, "SQL Server veritabanları", 40, 420);
            Etiket(k, "SQL Server", 16, 48, 120);
            cmbSqlSunucu = Ekle(k, new ComboBox(), 140, 46, 300, 26);
            // The known SQL instances are listed once, when the page is built. The combo also
            // accepts typed text.
            cmbSqlSunucu.Items.AddRange(Sql.Instancelar().ToArray());
            rbWindows = Ekle(k, new RadioButton(), 140, 80, 170, 24);
            rbWindows.Text = "Windows oturumu";
            rbSqlKullanici = Ekle(k, new RadioButton(), 320, 80, 170, 24);
            rbSqlKullanici.Text = "SQL kullanıcısı";
            Etiket(k, "Kullanıcı", 16, 114, 120);
            txtSqlKullanici = Ekle(k, new TextBox(), 140, 112, 160, 26);
            Etiket(k, "Şifre", 310, 114, 50);
            txtSqlSifre = Ekle(k, new TextBox(), 360, 112, 160, 26);
            txtSqlSifre.UseSystemPasswordChar = true;
            EventHandler al = (s, e) =>
            {
                // Enabling the credential fields runs before the yukleniyor check, so it also
                // follows the radio buttons during a fill.
                txtSqlKullanici.Enabled = txtSqlSifre.Enabled = rbSqlKullanici.Checked;
                if (yukleniyor) return;
                ayar.SqlSunucu = cmbSqlSunucu.Text.Trim();
                ayar.SqlWindows = rbWindows.Checked;
                ayar.SqlKullanici = txtSqlKullanici.Text.Trim();
                ayar.SqlSifreEnc = Guvenlik.Sifrele(txtSqlSifre.Text);
            };
            cmbSqlSunucu.TextChanged += al;
            rbWindows.CheckedChanged += al;
            txtSqlKullanici.TextChanged += al;
            txtSqlSifre.TextChanged += al;
            Buton(k, "Veritabanlarını listele", false, 530, 108, 150, DbListele);
            lblDbHata = Etiket(k, "", 16, 150, 660);
            lblDbHata.ForeColor = Tema.Kirmizi;
            lvDb = Liste(k, 16, 176, 664, 226, "Veritabanı", "Boyut (MB)", "Son yedek", "Sistem");
            lvDb.CheckBoxes = true;
            // Rebuilds the task's database list from every checked row instead of applying only
            // this one change. The yukleniyor guard matters here: YedeklenecekDoldur adds checked
            // rows while it loops over g.Veritabanlari, and clearing that list mid-loop would
            // break the enumeration.
            lvDb.ItemChecked += (s, e) =>
            {
                YedekGorevi g = SeciliGorev(cmbYedekGorev);
                if (yukleniyor || g == null) return;
                g.Veritabanlari.Clear();
                foreach (ListViewItem it in lvDb.Items)
                    if (it.Checked) g.Veritabanlari.Add(it.Text);
            };

            Kart kk = KartEkle(p, "Klasörler", 476, 240);
            lstKlasor = Ekle(kk, new ListBox(), 16, 44, 500, 176);
            Buton(kk, "Klasör ekle...", false, 530, 44, 150, () =>
            {
                YedekGorevi g = SeciliGorev(cmbYedekGorev);
                FolderBrowserDialog secici = new FolderBrowserDialog();
                if (g == null || secici.ShowDialog(this) != DialogResult.OK) return;
                // A folder already in the task is not added twice.
                if (!g.Klasorler.Contains(secici.SelectedPath)) g.Klasorler.Add(secici.SelectedPath);
                YedeklenecekDoldur();
            });
            Buton(kk, "Kaldır", false, 530, 88, 150, () =>
            {
                YedekGorevi g = SeciliGorev(cmbYedekGorev);
                if (g == null || lstKlasor.SelectedIndex < 0) return;
                // The list box is filled from g.Klasorler in the same order, so the selected index
                // maps directly to the task's folder.
                g.Klasorler.RemoveAt(lstKlasor.SelectedIndex);
                YedeklenecekDoldur();
            });
            return p;
        }

        /// <summary>
        /// Shared SQL settings are filled for any task. The database rows and folders are filled
        /// only when a task is selected.
        /// </summary>
        private void YedeklenecekDoldur()
        {
            YedekGorevi g = SeciliGorev(cmbYedekGorev);
            yukleniyor = true;
            cmbSqlSunucu.Text = ayar.SqlSunucu;
            rbWindows.Checked = ayar.SqlWindows;
            rbSqlKullanici.Checked = !ayar.SqlWindows;
            txtSqlKullanici.Text = ayar.SqlKullanici;
            txtSqlSifre.Text = Guvenlik.Coz(ayar.SqlSifreEnc);
            lvDb.Items.Clear();
            lstKlasor.Items.Clear();
            if (g != null)
            {
                foreach (DbBilgi d in dbListesi)
                {
                    ListViewItem it = new ListViewItem(new string[] { d.Ad, d.BoyutMB.ToString("N1"), Tarih(d.SonYedek), d.Sistem ? "sistem" : "" });
                    it.Checked = g.Veritabanlari.Contains(d.Ad);
                    lvDb.Items.Add(it);
                }
                // Databases saved on the task but absent from the current listing get a checked
                // row with empty details, for example before any listing has run. This keeps them
                // visible, and keeps them from being dropped the next time ItemChecked rebuilds
                // the list.
                foreach (string ad in g.Veritabanlari)
                    if (!dbListesi.Exists(d => d.Ad == ad))
                        lvDb.Items.Add(new ListViewItem(new string[] { ad, "", "", "" })).Checked = true;
                foreach (string kl in g.Klasorler)
                    lstKlasor.Items.Add(kl);
            }
            yukleniyor = false;
        }

        private void DbListele()
        {
            lblDbHata.Text = "";
            Cursor = Cursors.WaitCursor;
            try
            {
                // On failure dbListesi keeps its previous contents. The page is refilled either
                // way, so the error appears beside the old rows.
                dbListesi = Sql.Veritabanlari(Sql.Baglanti(ayar));
            }
            catch (Exception ex)
            {
                lblDbHata.Text = "SQL Server'a bağlanılamadı: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            YedeklenecekDoldur();
        }

        private Panel SayfaZamanlama()
        {
            Panel p = new Panel();
            Etiket(p, "Görev", 0, 10, 60);
            cmbGorev = Ekle(p, new ComboBox(), 64, 6, 300, 26);
            cmbGorev.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbGorev.SelectedIndexChanged += (s, e) => { if (!yukleniyor) ZamanlamaDoldur(); };
            Buton(p, "Yeni görev", false, 380, 0, 130, () =>
            {
                YedekGorevi g = new YedekGorevi();
                g.Id = ayar.YeniId();
                // The new task is appended and selected as the last item.
                ayar.Gorevler.Add(g);
                GorevKutusuDoldur(cmbGorev, ayar.Gorevler.Count - 1);
                ZamanlamaDoldur();
            });
            btnGorevSil = Buton(p, "Görevi sil", false, 520, 0, 130, () =>
            {
                YedekGorevi g = SeciliGorev(cmbGorev);
                // Deletion needs at least two tasks, so one task always remains. It also needs the
                // user's confirmation.
                if (g == null || ayar.Gorevler.Count < 2 || MessageBox.Show(this, "'" + g.Ad + "' görevi silinsin mi?", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                ayar.Gorevler.Remove(g);
                GorevKutusuDoldur(cmbGorev, 0);
                ZamanlamaDoldur();
            });

            Kart k = KartEkle(p, "Zamanlama", 48, 430);
            EventHandler al = (s, e) => ZamanlamaAl();
            Etiket(k, "Görev adı", 16, 48, 180);
            txtAd = Ekle(k, new TextBox(), 200, 46, 300, 26);
            txtAd.TextChanged += al;
            // The combo's names are refreshed only when the name box loses focus, not on every
            // keystroke, since rebuilding the combo resets its items while the user is typing.
            txtAd.Leave += (s, e) => GorevKutusuDoldur(cmbGorev, cmbGorev.SelectedIndex);
            chkZamanla = Kutu(k, "Otomatik yedek açık", 16, 82, al);
            Etiket(k, "Sıklık", 16, 118, 180);
            cmbSiklik = Ekle(k, new ComboBox(), 200, 114, 200, 26);
            cmbSiklik.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSiklik.Items.AddRange(Ayarlar.SiklikAdlari);
            cmbSiklik.SelectedIndexChanged += al;
            lblHaftaGunu = Etiket(k, "Haftanın günü", 16, 154, 180);
            cmbHaftaGunu = Ekle(k, new ComboBox(), 200, 150, 200, 26);
            cmbHaftaGunu.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbHaftaGunu.Items.AddRange(Ayarlar.GunAdlari);
            cmbHaftaGunu.SelectedIndexChanged += al;
            lblAyGunu = Etiket(k, "Ayın günü", 16, 154, 180);
            numAyGunu = Ekle(k, new NumericUpDown(), 200, 150, 80, 26);
            // The day of the month is capped at 28, so the chosen day exists in every month.
            numAyGunu.Minimum = 1;
            numAyGunu.Maximum = 28;
            numAyGunu.ValueChanged += al;
            Etiket(k, "Saat", 16, 190, 180);
            dtSaat = Ekle(k, new DateTimePicker(), 200, 186, 100, 26);
            dtSaat.Format = DateTimePickerFormat.Custom;
            dtSaat.CustomFormat = "HH:mm";
            dtSaat.ShowUpDown = true;
            dtSaat.ValueChanged += al;
            Etiket(k, "Saklanacak yedek sayısı", 16, 226, 180);
            numSakla = Ekle(k, new NumericUpDown(), 200, 222, 80, 26);
            numSakla.Minimum = 1;
            numSakla.Maximum = 999;
            numSakla.ValueChanged += al;
            chkKacan = Kutu(k, "Kaçırılan yedeği bilgisayar açılınca al", 16, 262, al);
            chkUyandir = Kutu(k, "Yedek saatinde bilgisayarı uykudan uyandır", 16, 292, al);
            lblSonraki = Etiket(k, "", 16, 334, 660);
            lblSonraki.Font = new Font(Tema.FontAdi, 9.75f, FontStyle.Bold);
            Label not = Etiket(k, "Değişiklikler Ayarları Kaydet'e basınca Windows görevlerine işlenir.", 16, 368, 660);
            not.ForeColor = Tema.Soluk;
            return p;
        }

        private void ZamanlamaDoldur()
        {
            YedekGorevi g = SeciliGorev(cmbGorev);
            if (g == null) return;
            DateTime saat;
            // A missing or malformed stored time falls back to 03:00 today.
            if (!DateTime.TryParseExact(g.Saat, "HH:mm", null, System.Globalization.DateTimeStyles.None, out saat))
                saat = DateTime.Today.AddHours(3);
            yukleniyor = true;
            txtAd.Text = g.Ad;
            chkZamanla.Checked = g.Zamanla;
            // Stored values are clamped into each control's range before assignment. WinForms
            // throws on an out-of-range SelectedIndex or NumericUpDown.Value, so an edited
            // settings file could otherwise break the page.
            cmbSiklik.SelectedIndex = Math.Max(0, Math.Min(4, g.Siklik));
            cmbHaftaGunu.SelectedIndex = Math.Max(0, Math.Min(6, g.HaftaGunu));
            numAyGunu.Value = Math.Max(1, Math.Min(28, g.AyGunu));
            dtSaat.Value = DateTime.Today.Add(saat.TimeOfDay);
            numSakla.Value = Math.Max(1, Math.Min(999, g.Sakla));
            chkKacan.Checked = g.KacanYedek;
            chkUyandir.Checked = g.Uyandir;
            yukleniyor = false;
            // This runs after yukleniyor is cleared. It only updates visibility and labels and
            // writes nothing back.
            ZamanlamaGoster(g);
        }

        private void ZamanlamaAl()
        {
            YedekGorevi g = SeciliGorev(cmbGorev);
            // Every control is copied back on any change, so the task always matches the whole
            // form.
            if (yukleniyor || g == null) return;
            g.Ad = txtAd.Text;
            g.Zamanla = chkZamanla.Checked;
            g.Siklik = cmbSiklik.SelectedIndex;
            g.HaftaGunu = cmbHaftaGunu.SelectedIndex;
            g.AyGunu = (int)numAyGunu.Value;
            g.Saat = dtSaat.Value.ToString("HH:mm");
            g.Sakla = (int)numSakla.Value;
            g.KacanYedek = chkKacan.Checked;
            g.Uyandir = chkUyandir.Checked;
            ZamanlamaGoster(g);
        }

        private void ZamanlamaGoster(YedekGorevi g)
        {
            // Frequency index 3 shows the weekday picker and 4 shows the day-of-month picker. The
            // two share one row and one position, so only one of them is ever visible.
            lblHaftaGunu.Visible = cmbHaftaGunu.Visible = g.Siklik == 3;
            lblAyGunu.Visible = numAyGunu.Visible = g.Siklik == 4;
            btnGorevSil.Enabled = ayar.Gorevler.Count > 1;
            DateTime sonraki = g.SonrakiCalisma();
            // DayOfWeek counts Sunday as 0. Adding 6 modulo 7 maps Monday to 0 and Sunday to 6
            // before GunAdlari is indexed.
            lblSonraki.Text = g.Zamanla ? "Sonraki çalışma: " + Tarih(sonraki) + " (" + Ayarlar.GunAdlari[((int)sonraki.DayOfWeek + 6) % 7] + ")" : "Otomatik yedek kapalı.";
        }

        private Panel SayfaKalici()
        {
            Panel p = new Panel();
            Kart k = KartEkle(p, "Yeni kalıcı yedek", 0, 330);
            Etiket(k, "Açıklama", 16, 48, 100);
            txtAciklama = Ekle(k, new TextBox(), 120, 46, 400, 26);
            Etiket(k, "Veritabanları", 16, 84, 250);
            clbKaliciDb = Ekle(k, new CheckedListBox(), 16, 108, 250, 150);
            clbKaliciDb.CheckOnClick = true;
            Etiket(k, "Klasörler", 280, 84, 300);
            clbKaliciKlasor = Ekle(k, new CheckedListBox(), 280, 108, 400, 150);
            clbKaliciKlasor.CheckOnClick = true;
            Buton(k, "Klasör ekle...", false, 280, 270, 150, () =>
            {
                FolderBrowserDialog secici = new FolderBrowserDialog();
                if (secici.ShowDialog(this) != DialogResult.OK) return;
                // The folder is stored in ayar so it survives the refill below. KaliciDoldur lists
                // KaliciKlasorler, so IndexOf finds the folder and it can be checked.
                if (!ayar.KaliciKlasorler.Contains(secici.SelectedPath)) ayar.KaliciKlasorler.Add(secici.SelectedPath);
                KaliciDoldur();
                clbKaliciKlasor.SetItemChecked(clbKaliciKlasor.Items.IndexOf(secici.SelectedPath), true);
            });
            btnKaliciAl = Buton(k, "Kalıcı yedek al", true, 530, 270, 150, () =>
            {
                string aciklama = txtAciklama.Text.Trim();
                List<string> dbler = new List<string>();
                List<string> klasorler = new List<string>();
                // The selections are copied on the UI thread before Calistir starts the background
                // thread, which never touches the list controls.
                foreach (object o in clbKaliciDb.CheckedItems) dbler.Add((string)o);
                foreach (object o in clbKaliciKlasor.CheckedItems) klasorler.Add((string)o);
                Calistir("Kalıcı yedek alınıyor...", m => m.KaliciCalistir(ayar, aciklama, dbler, klasorler));
            });

            Kart kl = KartEkle(p, "Kalıcı yedekler (NAS)", 346, 300);
            Buton(kl, "Listeyi yenile", false, 530, 8, 150, KaliciListele);
            lblKaliciHata = Etiket(kl, "", 16, 44, 660);
            lblKaliciHata.ForeColor = Tema.Kirmizi;
            lvKalici = Liste(kl, 16, 70, 664, 210, "Yedek", "Tür");
            return p;
        }

        /// <summary>
        /// Rebuilds both checklists from the current settings and keeps the user's ticks by
        /// matching item text. The folder list is the tasks' folders plus KaliciKlasorler, with
        /// duplicates skipped.
        /// </summary>
        private void KaliciDoldur()
        {
            List<string> dbSecili = new List<string>();
            List<string> klSecili = new List<string>();
            foreach (object o in clbKaliciDb.CheckedItems) dbSecili.Add((string)o);
            foreach (object o in clbKaliciKlasor.CheckedItems) klSecili.Add((string)o);
            clbKaliciDb.Items.Clear();
            clbKaliciKlasor.Items.Clear();
            foreach (string d in ayar.TumDbler())
                clbKaliciDb.Items.Add(d, dbSecili.Contains(d));
            List<string> klasorler = ayar.TumKlasorler();
            foreach (string kl in ayar.KaliciKlasorler)
                if (!klasorler.Contains(kl)) klasorler.Add(kl);
            foreach (string kl in klasorler)
                clbKaliciKlasor.Items.Add(kl, klSecili.Contains(kl));
        }

        private void KaliciListele()
        {
            lblKaliciHata.Text = "";
            lvKalici.Items.Clear();
            Cursor = Cursors.WaitCursor;
            try
            {
                foreach (string s in Motor.KaliciListesi(ayar))
                {
                    // Entries have the form "TYPE|name". For example, "ILK|x" is shown as name "x"
                    // with type "İlk yedek". With no '|', ayrac is -1 and the whole string is
                    // shown.
                    int ayrac = s.IndexOf('|');
                    lvKalici.Items.Add(new ListViewItem(new string[] { s.Substring(ayrac + 1), s.StartsWith("ILK|") ? "İlk yedek" : "Kalıcı yedek" }));
                }
            }
            catch (Exception ex)
            {
                lblKaliciHata.Text = "Liste alınamadı: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private Panel SayfaKayitlar()
        {
            Panel p = new Panel();
            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Both;
            txtLog.WordWrap = false;
            txtLog.BackColor = Tema.Kart;
            txtLog.Font = new Font("Consolas", 9f);
            txtLog.Dock = DockStyle.Fill;
            p.Controls.Add(txtLog);
            return p;
        }

        private void KayitlarDoldur()
        {
            try
            {
                // The whole log file is reread on each visit. A missing file shows an empty box.
                txtLog.Text = File.Exists(Ayarlar.LogDosyasi) ? File.ReadAllText(Ayarlar.LogDosyasi, Encoding.UTF8) : "";
            }
            catch (Exception ex)
            {
                txtLog.Text = "Kayıt dosyası okunamadı: " + ex.Message;
            }
            // The caret moves to the end so the newest lines are in view.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }

        // ==================== ORTAK ====================

        private YedekGorevi SeciliGorev(ComboBox c)
        {
            int i = c.SelectedIndex;
            // Returns null when nothing is selected (-1) or the index no longer matches a task.
            return i >= 0 && i < ayar.Gorevler.Count ? ayar.Gorevler[i] : null;
        }

        /// <summary>
        /// Rebuilds a task combo from the task names and clamps the selection into 0..Count-1. The
        /// first fill, with SelectedIndex -1, therefore selects task 0. yukleniyor stops
        /// SelectedIndexChanged from reloading the page during the rebuild.
        /// </summary>
        private void GorevKutusuDoldur(ComboBox c, int secili)
        {
            yukleniyor = true;
            c.Items.Clear();
            foreach (YedekGorevi g in ayar.Gorevler)
                c.Items.Add(g.Ad);
            c.SelectedIndex = Math.Max(0, Math.Min(ayar.Gorevler.Count - 1, secili));
            yukleniyor = false;
        }

        private void Goster(int i)
        {
            sayfa = i;
            for (int n = 0; n < sayfalar.Length; n++)
            {
                sayfalar[n].Visible = n == i;
                menuler[n].Secili = n == i;
                menuler[n].ForeColor = n == i ? Color.White : Tema.YanYazi;
                menuler[n].BackColor = n == i ? Tema.YanSecili : Tema.Yan;
                menuler[n].Invalidate();
            }
            lblBaslik.Text = sayfaAdlari[i];
            Doldur(i);
        }

        /// <summary>
        /// The task pages rebuild their combo first so a renamed or added task shows up, while
        /// keeping the current selection.
        /// </summary>
        private void Doldur(int i)
        {
            switch (i)
            {
                case 0: DurumYenile(); break;
                case 1: NasDoldur(); break;
                case 2: GorevKutusuDoldur(cmbYedekGorev, cmbYedekGorev.SelectedIndex); YedeklenecekDoldur(); break;
                case 3: GorevKutusuDoldur(cmbGorev, cmbGorev.SelectedIndex); ZamanlamaDoldur(); break;
                case 4: KaliciDoldur(); break;
                case 5: KayitlarDoldur(); break;
            }
        }

        /// <summary>Ayarları ayar dosyasına yazar; yazamazsa kullanıcıya söyler.</summary>
        internal bool Kaydet()
        {
            try
            {
                // GorevBaslangic is set only where it is empty, so an existing value is never
                // moved.
                foreach (YedekGorevi g in ayar.Gorevler)   // gün aralıklı görevlerin çıpa tarihi ayar dosyasında kalsın
                    if (string.IsNullOrEmpty(g.GorevBaslangic)) g.GorevBaslangic = DateTime.Today.ToString("yyyy-MM-dd");
                ayar.Kaydet();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ayarlar kaydedilemedi:\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Settings are saved first. Applying the scheduled tasks is handed to Yonetici with
        /// "/gorev", and its exit code picks the message. Going by the message texts, -1 means no
        /// administrator consent, 0 means success and any other value means failure with details in
        /// sonuc.
        /// </summary>
        private void KaydetTikla()
        {
            if (!Kaydet()) return;
            Cursor = Cursors.WaitCursor;
            int kod = Yonetici.Calistir("/gorev");
            string sonuc = Yonetici.SonucOku();
            Cursor = Cursors.Default;
            if (kod == -1)
                MessageBox.Show(this, "Ayarlar kaydedildi, ancak yönetici izni verilmediği için zamanlanmış görevler güncellenmedi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (kod == 0)
                MessageBox.Show(this, "Ayarlar kaydedildi, zamanlanmış görevler güncellendi." + (sonuc.StartsWith("OK") ? sonuc.Substring(2) : ""), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(this, "Ayarlar kaydedildi, ancak zamanlanmış görevler ayarlanamadı:\r\n\r\n" + sonuc, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The current page is refilled, for example so Durum reflects the newly installed
            // tasks.
            Doldur(sayfa);
        }

        private void LogEkle(string satir)
        {
            txtLog.AppendText(satir + "\r\n");
        }

        /// <summary>
        /// The backup buttons are the only controls locked during a run. Settings stay editable.
        /// </summary>
        private void ButonlariAyarla()
        {
            btnKaliciAl.Enabled = !calisiyor;
            foreach (Button b in durumButonlari)
                b.Enabled = !calisiyor;
        }

        /// <summary>Yedeği arka planda çalıştırır; kayıt ve ilerleme pencereye aktarılır.</summary>
        private void Calistir(string baslik, Action<Motor> is_)
        {
            // Only one run at a time; a second request while busy is ignored.
            if (calisiyor) return;
            calisiyor = true;
            ButonlariAyarla();
            pb.Value = 0;
            lblAdim.Text = baslik;
            // Motor calls its log and progress callbacks from the worker thread. Each one is
            // queued to the UI thread with BeginInvoke, because the controls may only be touched
            // there.
            Motor m = new Motor(
                satir => BeginInvoke(new Action(() => LogEkle(satir))),
                (yuzde, adim) => BeginInvoke(new Action(() =>
                {
                    // Progress is clamped to 0..100 because ProgressBar.Value throws outside its
                    // range. An empty step text keeps the previous label.
                    pb.Value = Math.Max(0, Math.Min(100, yuzde));
                    if (adim.Length > 0) lblAdim.Text = adim;
                })));
            Thread t = new Thread(() =>
            {
                try
                {
                    is_(m);
                }
                catch (Exception ex)
                {
                    // An exception that escapes the job counts as one error and is logged, so the
                    // completion line below still runs.
                    m.Hata++;
                    BeginInvoke(new Action(() => LogEkle("HATA: " + ex.Message)));
                }
                // Completion is queued after every progress and log call already queued, so the
                // final state is applied last. After the buttons are re-enabled, the NAS list is
                // reloaded when the Kalıcı Yedek page is open, and the visible page is refilled.
                BeginInvoke(new Action(() =>
                {
                    calisiyor = false;
                    ButonlariAyarla();
                    lblAdim.Text = "Bitti. Başarılı: " + m.Basari + "  Hatalı: " + m.Hata;
                    if (sayfa == 4) KaliciListele();
                    Doldur(sayfa);
                }));
            });
            // As a background thread, it does not keep the process alive if the window closes
            // during a run.
            t.IsBackground = true;
            t.Start();
        }
    }
}
