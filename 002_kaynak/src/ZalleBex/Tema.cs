/*
 * Supplies the sidebar-style look. Tema holds a shared palette, a font name and a lazily loaded
 * logo, and the three controls read their colours from it. Kart is a white padded panel that draws
 * a one-pixel border. DuzButon is a flat button in either a red primary or a white secondary
 * style. MenuButon is a full-width sidebar entry that paints an icon glyph and, when Secili is
 * set, an accent bar on its left edge.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ZalleBex
{
    /// <summary>Yan menülü görünümün renkleri ve yazı tipi (kırmızı vurgu).</summary>
    internal static class Tema
    {
        static Image logo;

        public static Image Logo
        {
            get
            {
                // Loads the logo on first access from the embedded resource. If the resource is
                // missing or fails to decode, null is returned and the load is tried again on the
                // next access.
                if (logo == null)
                {
                    try
                    {
                        using (Stream st = typeof(Tema).Assembly.GetManifestResourceStream("ZalleBex.logo.png"))
                        {
                            if (st != null)
                                logo = new Bitmap(st);
                        }
                    }
                    catch { }
                }
                return logo;
            }
        }

        /// <summary>
        /// Sidebar colours: background, hover/selected background and text; MenuButon uses all
        /// three.
        /// </summary>
        public static readonly Color Yan = Color.FromArgb(17, 24, 39);
        public static readonly Color YanSecili = Color.FromArgb(31, 41, 55);
        public static readonly Color YanYazi = Color.FromArgb(156, 163, 175);
        /// <summary>
        /// The accent colour plus darker and lighter variants; DuzButon uses the darker one for
        /// hover.
        /// </summary>
        public static readonly Color Vurgu = Color.FromArgb(227, 30, 36);
        public static readonly Color VurguKoyu = Color.FromArgb(190, 18, 26);
        public static readonly Color VurguAcik = Color.FromArgb(254, 242, 242);
        public static readonly Color Zemin = Color.FromArgb(243, 244, 246);
        public static readonly Color Kart = Color.White;
        public static readonly Color Cizgi = Color.FromArgb(229, 231, 235);
        public static readonly Color Yazi = Color.FromArgb(17, 24, 39);
        public static readonly Color Soluk = Color.FromArgb(107, 114, 128);
        public static readonly Color Yesil = Color.FromArgb(22, 163, 74);
        public static readonly Color Kirmizi = Color.FromArgb(185, 28, 28);
        public static readonly Color Turuncu = Color.FromArgb(217, 119, 6);

        public static readonly string FontAdi = "Segoe UI";
    }

    /// <summary>Beyaz kart: ince çerçeve, düz köşe.</summary>
    internal class Kart : Panel
    {
        public Kart()
        {
            BackColor = Tema.Kart;
            Padding = new Padding(16);
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Tema.Cizgi))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    internal class DuzButon : Button
    {
        public DuzButon(string yazi, bool ana)
        {
            Text = yazi;
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            // ana picks the primary style (bold, accent background, no border, darker accent on
            // hover); otherwise the button is white with a grey border and a light hover.
            Font = new Font(Tema.FontAdi, 9.75f, ana ? FontStyle.Bold : FontStyle.Regular);
            Height = 36;
            if (ana)
            {
                BackColor = Tema.Vurgu;
                ForeColor = Color.White;
                FlatAppearance.BorderSize = 0;
                FlatAppearance.MouseOverBackColor = Tema.VurguKoyu;
            }
            else
            {
                BackColor = Color.White;
                ForeColor = Tema.Yazi;
                FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
                FlatAppearance.MouseOverBackColor = Color.FromArgb(249, 250, 251);
            }
        }
    }

    internal class MenuButon : Button
    {
        /// <summary>
        /// Secili is a plain field, so setting it does not repaint the button; the bar changes only
        /// on the next paint.
        /// </summary>
        public bool Secili;
        /// <summary>
        /// Ikon is text drawn in an icon font in OnPaint, not an image.
        /// </summary>
        public string Ikon;

        public MenuButon(string ikon, string yazi)
        {
            Ikon = ikon;
            Text = yazi;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            FlatAppearance.MouseOverBackColor = Tema.YanSecili;
            FlatAppearance.MouseDownBackColor = Tema.YanSecili;
            BackColor = Tema.Yan;
            ForeColor = Tema.YanYazi;
            Font = new Font(Tema.FontAdi, 10.5f);
            TextAlign = ContentAlignment.MiddleLeft;
            // Left padding of 52 keeps the text clear of the 4-pixel bar and the icon box, which
            // spans x = 14 to 44.
            Padding = new Padding(52, 0, 0, 0);
            Height = 46;
            Dock = DockStyle.Top;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Secili)
            {
                // A 4-pixel accent strip on the left edge marks the selected entry.
                using (var b = new SolidBrush(Tema.Vurgu))
                    e.Graphics.FillRectangle(b, 0, 0, 4, Height);
            }
            using (var f = new Font("Segoe MDL2 Assets", 13f))
            using (var b = new SolidBrush(ForeColor))
            {
                var sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Centres the glyph in a 30-pixel-wide box starting 14 pixels in, at full height.
                // It uses ForeColor, so the icon matches the text colour.
                e.Graphics.DrawString(Ikon, f, b, new RectangleF(14, 0, 30, Height), sf);
            }
        }
    }
}
