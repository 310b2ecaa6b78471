/*
 * A fixed-size (110×36), flat WinForms button with a hand cursor, styled by its second argument:
 * bold and filled when true, regular and outlined when false.
 */
using System.Windows.Forms;
using System.Drawing;

namespace GalmeLia
{
    // ---- YARDIMCI: Windows tarzı buton ----
    internal class Buton : Button
    {
        public Buton(string yazi, bool ana)
        {
            Text = yazi;
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            Size = new Size(110, 36);
            Font = new Font("Segoe UI", 9.75f, ana ? FontStyle.Bold : FontStyle.Regular);
            // When true, the fill is Sabit.Kirmizi with white text, the border is removed and
            // hover switches to Sabit.KirmiziKoyu.
            if (ana)
            {
                BackColor = Sabit.Kirmizi; ForeColor = Color.White;
                FlatAppearance.BorderSize = 0;
                FlatAppearance.MouseOverBackColor = Sabit.KirmiziKoyu;
            }
            else
            {
                BackColor = Color.White; ForeColor = Sabit.Yazi;
                // Only the border color is set, so the flat style's default one-pixel border draws
                // a light gray outline.
                FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
            }
        }
    }
}
