using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;
using ZalleBex;

namespace Tests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own NAS stub and folder, and
    /// Dispose stops them.
    /// </summary>
    public class SqlTests : IDisposable
    {
        readonly Sunucu nas = new Sunucu("python3", "nas.py", "--account muhasebe:gizli");
        Sunucu sql;

        public void Dispose()
        {
            nas.Dispose();
            if (sql != null) sql.Dispose();
        }

        Ayarlar Baslat(string surum, string sqlSifre, params string[] dbler)
        {
            Ortam.AyarlariSil();
            // The stub always accepts sa:Sifre123. Callers pass a different sqlSifre to test a
            // rejected login.
            sql = new Sunucu("python3", "tds.py", "--login sa:Sifre123 --edition " + surum);
            // A 3 MiB file of zeros, so the listing reports BoyutMB as 3.0.
            using (FileStream f = File.Create(Path.Combine(sql.Kok, "Muhasebe.mdf")))
                f.Write(new byte[3 * 1024 * 1024], 0, 3 * 1024 * 1024);
            Ayarlar a = new Ayarlar();
            a.Sunucu = "http://127.0.0.1:" + nas.Port;
            a.Kullanici = "muhasebe";
            a.SifreEnc = Guvenlik.Sifrele("gizli");
            a.SqlSunucu = "127.0.0.1," + sql.Port;
            a.SqlWindows = false;
            a.SqlKullanici = "sa";
            a.SqlSifreEnc = Guvenlik.Sifrele(sqlSifre);
            YedekGorevi g = new YedekGorevi();
            g.Id = "1";
            g.Ad = "Veritabanı";
            g.Veritabanlari.AddRange(dbler);
            a.Gorevler.Add(g);
            return a;
        }

        string NasSql()
        {
            // The backup path is homes/<user>/Yedekler/<machine>/<task name>/SQL on the NAS.
            return Path.Combine(nas.Kok, "homes", "muhasebe", "Yedekler", Motor.Guvenli(Environment.MachineName), "Veritabanı", "SQL");
        }

        [Fact]
        public void ExpressteListeGzipYedekVeSonYedekTarihi()
        {
            Ayarlar a = Baslat("4", "Sifre123", "Muhasebe");
            List<DbBilgi> l = Sql.Veritabanlari(Sql.Baglanti(a));
            // The user database comes first, then the system databases in name order.
            Assert.Equal(new[] { "Muhasebe", "master", "model", "msdb" }, l.Select(d => d.Ad));
            Assert.Equal(3.0, l[0].BoyutMB, 3);
            Assert.False(l[0].Sistem);
            Assert.True(l[1].Sistem);
            // MinValue means the database has never been backed up.
            Assert.Equal(DateTime.MinValue, l[0].SonYedek);

            Motor m = new Motor(null, null);
            m.Calistir(a, a.Gorevler[0]);
            Assert.Equal(0, m.Hata);
            string gz = Directory.GetFiles(NasSql()).Single();
            Assert.Matches(@"Muhasebe_\d{8}_\d{4}\.bak\.gz$", gz);
            // The first backup of a database is also expected as a copy under Kalici/Ilk_Yedekler.
            Assert.True(File.Exists(Path.Combine(nas.Kok, "homes", "muhasebe", "Yedekler", Motor.Guvenli(Environment.MachineName), "Kalici", "Ilk_Yedekler", Path.GetFileName(gz))));

            DbBilgi muhasebe = Sql.Veritabanlari(Sql.Baglanti(a)).First(d => d.Ad == "Muhasebe");
            Assert.True(DateTime.Now - muhasebe.SonYedek < TimeSpan.FromMinutes(5));
        }

        [Fact]
        public void StandarttaSikistirmaliYedekEksikVeritabaniYalnizKendiAdiminiBozar()
        {
            // The missing database "Yok" fails alone. "Muhasebe" still backs up, and the summary
            // names only the failed one.
            Ayarlar a = Baslat("2", "Sifre123", "Yok", "Muhasebe");
            Motor m = new Motor(null, null);
            m.Calistir(a, a.Gorevler[0]);
            Assert.Equal(1, m.Hata);
            Assert.Equal(1, m.Basari);
            Assert.Matches(@"Muhasebe_\d{8}_\d{4}\.bak$", Directory.GetFiles(NasSql()).Single());
            Assert.Equal("Hatalı: Yok", Durum.Yukle("1").Ozet);

            Motor k = new Motor(null, null);
            k.KaliciCalistir(a, "Devir", new List<string> { "Muhasebe" }, new List<string>());
            // The permanent backup folder name ends with "_" followed by the label passed to
            // KaliciCalistir.
            string kalici = Directory.GetDirectories(Path.Combine(nas.Kok, "homes", "muhasebe", "Yedekler", Motor.Guvenli(Environment.MachineName), "Kalici")).Single(d => d.EndsWith("_Devir"));
            Assert.Contains("SQL sürümü : SQL Server stand-in 16.0.1000.6 (Standard Edition)", File.ReadAllText(Path.Combine(kalici, "BILGI.txt")));
            Assert.Single(Directory.GetFiles(Path.Combine(kalici, "SQL"), "Muhasebe_*.bak"));
        }

        [Fact]
        public void Sql2008StandarttaSikistirmasizGzipYedek()
        {
            // Extra stub arguments go after the edition. With this older version string, the
            // backup is expected as .bak.gz, not plain .bak.
            Ayarlar a = Baslat("2 --version 10.0.5500.0", "Sifre123", "Muhasebe");
            Motor m = new Motor(null, null);
            m.Calistir(a, a.Gorevler[0]);
            Assert.Equal(0, m.Hata);
            Assert.Matches(@"Muhasebe_\d{8}_\d{4}\.bak\.gz$", Directory.GetFiles(NasSql()).Single());
        }

        [Fact]
        public void YanlisSqlGirisiReddedilirSystemGirisiKaydedilir()
        {
            Ayarlar a = Baslat("4", "yanlis");
            SqlException hata = Assert.Throws<SqlException>(() => Sql.Veritabanlari(Sql.Baglanti(a)));
            // 18456 is the SQL Server error number for a failed login.
            Assert.Equal(18456, hata.Number);

            a.SqlSifreEnc = Guvenlik.Sifrele("Sifre123");
            Sql.SystemYetkisiVer(Sql.Baglanti(a));
            string girisler = File.ReadAllText(Path.Combine(sql.Kok, "logins.json"));
            // The backslash is JSON-escaped in the file, so it appears doubled and then escaped
            // again in C#.
            Assert.Contains("NT AUTHORITY\\\\SYSTEM", girisler);
            Assert.Contains("sysadmin", girisler);
        }
    }
}
