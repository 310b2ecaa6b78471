/*
 * Talks to the File Station web API on a Synology DSM server. Each call is a form POST to
 * /webapi/entry.cgi, and its JSON reply is parsed into a dictionary and checked for "success".
 * Giris must run first: it stores the session id that Cagir and Yukle attach to later requests,
 * and Cikis clears it. Paths go as JSON-encoded arrays where the API takes lists. Yukle streams a
 * file as a hand-built multipart body with an exact Content-Length. The constructor changes
 * process-wide ServicePointManager settings, so they affect every HttpWebRequest in the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZalleBex
{
    /// <summary>Synology File Station arayüzü — giriş, klasör, listeleme, silme, yükleme.</summary>
    internal class NasIstemci
    {
        private string taban;
        private string sid;
        /// <summary>
        /// Falls back to the raw base text when it is not a valid URI.
        /// </summary>
        public string Host { get { try { return new Uri(taban).Host; } catch { return taban; } } }

        public NasIstemci(string sunucu, bool sertifikaYoksay)
        {
            taban = sunucu.Trim().TrimEnd('/');
            if (!taban.StartsWith("http", StringComparison.OrdinalIgnoreCase)) taban = "https://" + taban;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
            // The callback is global to the process and accepts any certificate once set.
            if (sertifikaYoksay)
                ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        }

        private string Url { get { return taban + "/webapi/entry.cgi"; } }
        private static string Kodla(Dictionary<string, string> p)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in p)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
            }
            return sb.ToString();
        }

        private Dictionary<string, object> Cagir(Dictionary<string, string> p)
        {
            // Adds the session id to the caller's dictionary itself. HTTP-level failures from
            // GetResponse are thrown as exceptions, while API failures come back in the parsed
            // reply.
            if (sid != null) p["_sid"] = sid;
            byte[] d = Encoding.UTF8.GetBytes(Kodla(p));
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url);
            r.Method = "POST";
            r.ContentType = "application/x-www-form-urlencoded";
            r.ContentLength = d.Length;
            r.Timeout = 60000;
            using (Stream s = r.GetRequestStream()) s.Write(d, 0, d.Length);
            using (HttpWebResponse cevap = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(cevap.GetResponseStream(), Encoding.UTF8))
                return js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        }

        private static int HataKodu(Dictionary<string, object> d)
        {
            // Returns -1 when the reply has no error object or no numeric code.
            try { return Convert.ToInt32(((Dictionary<string, object>)d["error"])["code"]); } catch { return -1; }
        }
        private static bool Basarili(Dictionary<string, object> d)
        {
            // A null reply or a missing "success" key counts as failure.
            return d != null && d.ContainsKey("success") && (bool)d["success"];
        }

        private JavaScriptSerializer js = new JavaScriptSerializer();

        public void Giris(string kullanici, string sifre)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["api"] = "SYNO.API.Auth"; p["version"] = "6"; p["method"] = "login";
            p["account"] = kullanici; p["passwd"] = sifre;
            p["session"] = "FileStation"; p["format"] = "sid";
            // Codes 403 and 406 both map to the two-step verification message. Any other code,
            // including -1, is shown as a number.
            Dictionary<string, object> d = Cagir(p);
            if (!Basarili(d))
            {
                int kod = HataKodu(d);
                string msg;
                switch (kod)
                {
                    case 400: msg = "Kullanıcı adı veya şifre yanlış."; break;
                    case 401: msg = "Bu hesap devre dışı."; break;
                    case 402: msg = "Bu hesabın izni yok."; break;
                    case 403:
                    case 406: msg = "Bu hesapta 2 adımlı doğrulama açık. Yedek için 2 adımlı doğrulaması olmayan restoran hesabını kullanın."; break;
                    case 407: msg = "Bu IP adresi NAS tarafından engellenmiş (çok fazla hatalı giriş)."; break;
                    default: msg = "Giriş başarısız (hata kodu " + kod + ")."; break;
                }
                throw new Exception(msg);
            }
            // Stored only after a successful login, so a failed Giris leaves any earlier sid
            // unchanged.
            sid = (string)((Dictionary<string, object>)d["data"])["sid"];
        }

        public void Cikis()
        {
            try
            {
                Dictionary<string, string> p = new Dictionary<string, string>();
                p["api"] = "SYNO.API.Auth"; p["version"] = "6"; p["method"] = "logout";
                p["session"] = "FileStation";
                Cagir(p);
            }
            catch { }
            // Cleared even when the logout request fails, so the client never keeps a session it
            // may have lost.
            sid = null;
        }

        /// <summary>
        /// tamYol must contain a '/', since Substring(0, -1) throws without one. For example,
        /// "/yedek/Gunluk" is split into parent "/yedek" and name "Gunluk", and force_parent
        /// creates missing parents.
        /// </summary>
        public void KlasorOlustur(string tamYol)
        {
            int son = tamYol.LastIndexOf('/');
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["api"] = "SYNO.FileStation.CreateFolder"; p["version"] = "2"; p["method"] = "create";
            p["folder_path"] = js.Serialize(new string[] { tamYol.Substring(0, son) });
            p["name"] = js.Serialize(new string[] { tamYol.Substring(son + 1) });
            p["force_parent"] = "true";
            Dictionary<string, object> d = Cagir(p);
            if (Basarili(d)) return;
            // "Zaten var" diye de dönebilir — varsa sorun yok
            Dictionary<string, string> l = new Dictionary<string, string>();
            l["api"] = "SYNO.FileStation.List"; l["version"] = "2"; l["method"] = "list";
            l["folder_path"] = tamYol; l["limit"] = "1";
            if (Basarili(Cagir(l))) return;
            throw new Exception("NAS'ta klasör oluşturulamadı: " + tamYol + " (hata " + HataKodu(d) + ")");
        }

        /// <summary>Klasördeki dosyaları (klasörleri hariç) liste olarak döndürür.</summary>
        public List<string> DosyaListesi(string klasor)
        {
            List<string> liste = new List<string>();
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["api"] = "SYNO.FileStation.List"; p["version"] = "2"; p["method"] = "list";
            // One request returns at most 5000 entries. A failed reply gives an empty list, the
            // same as an empty folder. KlasorListesi follows the same pattern but keeps only
            // directories.
            p["folder_path"] = klasor; p["limit"] = "5000";
            Dictionary<string, object> d = Cagir(p);
            if (!Basarili(d)) return liste;
            IEnumerable files = ((Dictionary<string, object>)d["data"])["files"] as IEnumerable;
            if (files == null) return liste;
            foreach (object o in files)
            {
                Dictionary<string, object> f = (Dictionary<string, object>)o;
                if (!(bool)f["isdir"]) liste.Add((string)f["name"]);
            }
            return liste;
        }

        /// <summary>NAS klasöründeki ALT klasörlerin adlarını döndürür.</summary>
        public List<string> KlasorListesi(string klasor)
        {
            List<string> liste = new List<string>();
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["api"] = "SYNO.FileStation.List"; p["version"] = "2"; p["method"] = "list";
            p["folder_path"] = klasor; p["limit"] = "5000";
            Dictionary<string, object> d = Cagir(p);
            if (!Basarili(d)) return liste;
            IEnumerable files = ((Dictionary<string, object>)d["data"])["files"] as IEnumerable;
            if (files == null) return liste;
            foreach (object o in files)
            {
                Dictionary<string, object> f = (Dictionary<string, object>)o;
                if ((bool)f["isdir"]) liste.Add((string)f["name"]);
            }
            return liste;
        }

        public void Sil(string yol)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["api"] = "SYNO.FileStation.Delete"; p["version"] = "2"; p["method"] = "start";
            p["path"] = js.Serialize(new string[] { yol });
            // Only HTTP-level errors surface here, because the reply body is not checked.
            Cagir(p);
        }

        /// <summary>Dosyayı tamponlamadan, sabit boyutlu akış olarak yükler.</summary>
        public void Yukle(string yerelDosya, string hedefKlasor, Action<long, long> ilerleme)
        {
            // A random boundary keeps the separator from matching the file's bytes. The file name
            // is written into the part header as given.
            string sinir = "----ZalleBex" + Guid.NewGuid().ToString("N");
            string ad = Path.GetFileName(yerelDosya);
            StringBuilder bas = new StringBuilder();
            Action<string, string> alan = delegate(string k, string v)
            {
                bas.Append("--").Append(sinir).Append("\r\n");
                bas.Append("Content-Disposition: form-data; name=\"").Append(k).Append("\"\r\n\r\n");
                bas.Append(v).Append("\r\n");
            };
            alan("api", "SYNO.FileStation.Upload");
            alan("version", "2");
            alan("method", "upload");
            alan("path", hedefKlasor);
            alan("create_parents", "true");
            alan("overwrite", "true");
            bas.Append("--").Append(sinir).Append("\r\n");
            bas.Append("Content-Disposition: form-data; name=\"file\"; filename=\"").Append(ad).Append("\"\r\n");
            bas.Append("Content-Type: application/octet-stream\r\n\r\n");
            byte[] govdeBas = Encoding.UTF8.GetBytes(bas.ToString());
            byte[] govdeSon = Encoding.UTF8.GetBytes("\r\n--" + sinir + "--\r\n");
            // The file length is read once here, and the stream below must send exactly this many
            // bytes to match ContentLength.
            long boy = new FileInfo(yerelDosya).Length;

            // The session id also goes in the query string. Giris must have set it, since a null
            // sid makes EscapeDataString throw.
            string yol = Url + "?api=SYNO.FileStation.Upload&version=2&method=upload&_sid=" + Uri.EscapeDataString(sid);
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(yol);
            r.Method = "POST";
            r.ContentType = "multipart/form-data; boundary=" + sinir;
            // Tam boyut biliniyor — parçalı değil, sabit boyutla gönder.
            r.ContentLength = govdeBas.Length + boy + govdeSon.Length;
            // With buffering off, the 1 MB chunks go straight to the socket instead of holding the
            // whole file in memory. This requires the exact ContentLength above.
            r.AllowWriteStreamBuffering = false;
            r.SendChunked = false;
            // There is no overall timeout for large uploads. Each read or write may still stall
            // for at most 30 minutes.
            r.Timeout = -1;
            r.ReadWriteTimeout = 1800000;
            r.KeepAlive = false;
            using (Stream akis = r.GetRequestStream())
            {
                akis.Write(govdeBas, 0, govdeBas.Length);
                byte[] tampon = new byte[1024 * 1024];
                long gonderildi = 0;
                int n;
                using (FileStream fs = File.OpenRead(yerelDosya))
                    while ((n = fs.Read(tampon, 0, tampon.Length)) > 0)
                    {
                        akis.Write(tampon, 0, n);
                        gonderildi += n;
                        // Reports the cumulative bytes and the total after each chunk. The trailer
                        // bytes are not counted.
                        if (ilerleme != null) ilerleme(gonderildi, boy);
                    }
                akis.Write(govdeSon, 0, govdeSon.Length);
            }
            using (HttpWebResponse cevap = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(cevap.GetResponseStream(), Encoding.UTF8))
            {
                Dictionary<string, object> d = js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                // The server's JSON verdict decides success. An HTTP 200 with success false still
                // throws, carrying the API error code.
                if (!Basarili(d)) throw new Exception("Yükleme başarısız (hata " + HataKodu(d) + ")");
            }
        }
    }
}
