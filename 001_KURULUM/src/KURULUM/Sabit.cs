/*
 * Maps the installer's colours and logo onto ZalleBex's Tema, supplies the default install folder
 * under Program Files and the shared settings folder under CommonApplicationData, and checks an
 * entered password against the cached KurulumAyar.
 */
using System;
using System.Drawing;
using System.IO;
using ZalleBex;

namespace GalmeLia
{
    // ---- Sihirbazın renkleri, logosu ve klasörleri (ZalleBex temasıyla aynı) ----
    internal static class Sabit
    {
        public static readonly Color Kirmizi = Tema.Vurgu;
        public static readonly Color KirmiziKoyu = Tema.VurguKoyu;
        public static readonly Color Koyu = Tema.Yan;
        public static readonly Color Cizgi = Tema.Cizgi;
        public static readonly Color Yazi = Tema.Yazi;
        public static readonly Color Soluk = Tema.Soluk;

        public static Image Logo
        {
            get { return Tema.Logo; }
        }

        public static string VarsayilanKlasor
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZalleBex"); }
        }

        // ZalleBex'in Ayarlar.Klasor'ü
        public static string AyarKlasoru
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalleBex"); }
        }

        // Şifre tanımlanmamışsa hiçbir şifre kabul edilmez
        public static bool SifreDogru(string sifre)
        {
            string dogru = KurulumAyar.Mevcut.Sifre;
            // The comparison is exact and case-sensitive. When Sifre is empty, even an empty input
            // returns false.
            return dogru.Length > 0 && sifre == dogru;
        }
    }
}
