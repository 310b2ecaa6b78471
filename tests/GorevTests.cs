using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using ZalleBex;

namespace Tests
{
    public class GorevTests
    {
        static readonly XNamespace T = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        readonly string gorevler = Ortam.GeciciKlasor();

        public GorevTests()
        {
            Ortam.AyarlariSil();
            string stubs = Path.Combine(Ortam.Kok, "stubs");
            string path = Environment.GetEnvironmentVariable("PATH");
            // xUnit makes a new instance per test, so the prefix check keeps PATH from growing
            // each time. The stubs folder comes first so its schtasks is found before the system
            // one.
            if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            // Tells the stub schtasks where to write the task XML files that GorevXml reads.
            Environment.SetEnvironmentVariable("SCHTASKS_ROOT", gorevler);
        }

        static Ayarlar Ayar(params int[] sikliklar)
        {
            Ayarlar a = new Ayarlar();
            foreach (int s in sikliklar)
            {
                YedekGorevi g = new YedekGorevi();
                g.Id = (a.Gorevler.Count + 1).ToString();
                g.Siklik = s;
                g.HaftaGunu = 4;
                g.AyGunu = 15;
                g.Saat = "22:30";
                g.GorevBaslangic = "2026-01-05";
                // Even frequencies set KacanYedek and odd ones set Uyandir. So frequency 3 gets
                // WakeToRun true and StartWhenAvailable false, while frequency 0 gets
                // StartWhenAvailable true.
                g.KacanYedek = s % 2 == 0;
                g.Uyandir = s % 2 == 1;
                g.Klasorler.Add("/srv/belgeler");
                a.Gorevler.Add(g);
            }
            a.Kaydet();
            return a;
        }

        XElement GorevXml(string ad)
        {
            return XDocument.Load(Path.Combine(gorevler, ad + ".xml")).Root;
        }

        [Fact]
        public void HerSiklikIcinDogruTetikleGorevKurulur()
        {
            Gorev.Senkronize(Ayar(0, 1, 2, 3, 4));

            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, Gorev.KuruluIdler());
            // Task id 1 has its own name. Every other task is named "Gorev <id>".
            string[] adlar = { "ZalleBex Otomatik Yedek", "ZalleBex Gorev 2", "ZalleBex Gorev 3", "ZalleBex Gorev 4", "ZalleBex Gorev 5" };
            // Frequencies 0–2 are daily, with DaysInterval 1, 2 and 3.
            for (int i = 0; i < 3; i++)
                Assert.Equal((i + 1).ToString(), GorevXml(adlar[i]).Descendants(T + "DaysInterval").Single().Value);
            Assert.Equal("Friday", GorevXml(adlar[3]).Descendants(T + "DaysOfWeek").Single().Elements().Single().Name.LocalName);
            // Frequency 4 is monthly on AyGunu 15 across all 12 months.
            Assert.Equal("15", GorevXml(adlar[4]).Descendants(T + "Day").Single().Value);
            Assert.Equal(12, GorevXml(adlar[4]).Descendants(T + "Months").Single().Elements().Count());

            XElement haftalik = GorevXml(adlar[3]);
            Assert.Equal("2026-01-05T22:30:00", haftalik.Descendants(T + "StartBoundary").Single().Value);
            Assert.Equal("false", haftalik.Descendants(T + "StartWhenAvailable").Single().Value);
            Assert.Equal("true", haftalik.Descendants(T + "WakeToRun").Single().Value);
            Assert.Equal("true", GorevXml(adlar[0]).Descendants(T + "StartWhenAvailable").Single().Value);
            // The task runs the program with "/auto <task id>".
            Assert.Equal("/auto 4", haftalik.Descendants(T + "Arguments").Single().Value);
        }

        [Fact]
        public void ArtikZamanlanmayanGorevKaldirilir()
        {
            Ayarlar a = Ayar(0, 3);
            Gorev.Senkronize(a);
            Assert.True(File.Exists(Path.Combine(gorevler, "ZalleBex Gorev 2.xml")));

            // Turning off Zamanla must remove that task's XML while keeping the others.
            a.Gorevler[1].Zamanla = false;
            Gorev.Senkronize(a);
            Assert.False(File.Exists(Path.Combine(gorevler, "ZalleBex Gorev 2.xml")));
            Assert.True(File.Exists(Path.Combine(gorevler, "ZalleBex Otomatik Yedek.xml")));
            Assert.Equal(new[] { "1" }, Gorev.KuruluIdler());
        }
    }
}
