/*
 * Backs up SQL Server databases and folders from this machine to a NAS. Each step is logged to a
 * local file and reported through optional progress callbacks. Calistir runs a task: it logs in,
 * dumps each database to .bak (gzipped locally when needed) and zips each folder. It then sends
 * every artifact through ParcaliYukle, prunes older backups with EskileriSil and saves a status
 * record. KaliciCalistir makes one-off permanent backups under KaliciCok's tree instead. Every
 * upload goes through Yukle, which retries after connection loss by waiting for the NAS and
 * logging in again with the settings that NasGiris stores in aktifAyar.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZalleBex
{
    /// <summary>
    /// Holds per-run state that its methods share: the task id for the status record, the settings
    /// used for re-login, and the success and failure counters.
    /// </summary>
    class Motor
    {
        // Uzun süren bağlantı kopmalarını da atlatsın diye 30 deneme × en çok 12 saatlik bekleme
        const int EnFazlaDeneme = 30;
        /// <summary>
        /// Works together with EnFazlaDeneme: each connection loss in Yukle may wait up to 720
        /// minutes in BaglantiyiBekle, and an upload is given up after 30 attempts.
        /// </summary>
        const int EnUzunBeklemeDk = 720;   // tek bekleme en çok 12 saat
        /// <summary>
        /// Minimum piece size of 100 MiB (104,857,600 bytes) for ParcaliYukle; files larger than
        /// one piece are split.
        /// </summary>
        const long ParcaBoyutu = 100L * 1024 * 1024;

        Action<string> logla;
        Action<int, string> ilerle;

        /// <summary>
        /// Only incremented in this class, never reset, so they add up over every run on the same
        /// instance; DurumYaz and the summary lines read them.
        /// </summary>
        public int Hata, Basari;
        /// <summary>
        /// Set by the caller; gives NasGiris ten login attempts instead of one and is written to
        /// the log header and the status record.
        /// </summary>
        public bool Otomatik;
        /// <summary>
        /// Settings of the current run, assigned by NasGiris; Yukle logs in again with them and
        /// does not retry at all while this is null.
        /// </summary>
        Ayarlar aktifAyar;

        /// <summary>
        /// Native call that BaglantiVar uses to clear the Windows DNS cache before each probe, so a
        /// cached lookup result is not reused.
        /// </summary>
        [DllImport("dnsapi.dll")]
        static extern uint DnsFlushResolverCache();

        /// <summary>
        /// Used only by DurumYaz; stays "1" until Calistir assigns the task's Id.
        /// </summary>
        string gorevId = "1";

        public Motor(Action<string> log, Action<int, string> ilerleme)
        {
            logla = log; ilerle = ilerleme;
        }

        /// <summary>
        /// Puts a timestamp on the line, appends it to the shared log file and then passes it to
        /// the UI callback. A file error is swallowed, so logging cannot abort a backup, and the
        /// callback still runs.
        /// </summary>
        void L(string s)
        {
            string satir = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s;
            try
            {
                // Created on every call because the log folder may not exist yet.
                Directory.CreateDirectory(Ayarlar.Klasor);
                File.AppendAllText(Ayarlar.LogDosyasi, satir + "\r\n", Encoding.UTF8);
            }
            catch { }
            if (logla != null) logla(satir);
        }

        /// <summary>
        /// Passes the percent and step text to the optional progress callback.
        /// </summary>
        void I(int yuzde, string adim) { if (ilerle != null) ilerle(yuzde, adim); }

        /// <summary>
        /// Turns a name into a token that is safe to use in a file name: every invalid file-name
        /// character and every space becomes '_'. For example, "My DB:1" becomes "My_DB_1".
        /// </summary>
        public static string Guvenli(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }

        /// <summary>
        /// Returns the temp folder under Ayarlar.Klasor. It creates the folder and grants Modify
        /// rights, inherited by files and subfolders, to the four listed well-known SIDs, so
        /// processes under those accounts can write there. ACL errors are ignored and the path is
        /// returned anyway.
        /// </summary>
        public static string GeciciKlasor()
        {
            string d = Path.Combine(Ayarlar.Klasor, "gecici");
            Directory.CreateDirectory(d);
            try
            {
                var di = new DirectoryInfo(d);
                var acl = di.GetAccessControl();
                foreach (string sid in new[] { "S-1-5-80-0", "S-1-5-20", "S-1-5-19", "S-1-5-18" })
                    acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                        FileSystemRights.Modify, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                di.SetAccessControl(acl);
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Compresses one file into a gzip file at the fastest level, copying in 1 MiB blocks;
        /// File.Create overwrites an existing target.
        /// </summary>
        static void Gzip(string kaynak, string hedef)
        {
            using (var gir = File.OpenRead(kaynak))
            using (var cik = File.Create(hedef))
            using (var gz = new GZipStream(cik, CompressionLevel.Fastest))
                gir.CopyTo(gz, 1024 * 1024);
        }

        // Sıkıştırılmış türlerde sıkıştırmaya çalışmak boşuna zaman harcar
        static readonly Regex SikistirilmisTur = new Regex(
            @"\.(zip|rar|7z|gz|bz2|xz|cab|iso|img|dmg|jpe?g|png|gif|webp|heic|mp3|m4a|aac|ogg|flac|mp4|mkv|avi|mov|wmv|webm|m4v|docx|xlsx|pptx|apk|jar|msi|pdf|vhdx?|vmdk|wim|esd)$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Overload that reports no progress.
        /// </summary>
        int KlasorZiple(string kaynak, string hedefZip)
        {
            return KlasorZiple(kaynak, hedefZip, null);
        }

        /// <summary>
        /// Writes every file under kaynak, recursively, into a new zip and returns how many files
        /// could not be read. Entry names are relative paths with forward slashes. A file that
        /// fails is counted and skipped, only the first five are logged, and the archive is still
        /// completed.
        /// </summary>
        int KlasorZiple(string kaynak, string hedefZip, string adim)
        {
            int atlanan = 0;
            // The trailing backslash makes the prefix match only whole folder names: C:\Data\ does
            // not match C:\DataOld\x.txt.
            string kok = kaynak.TrimEnd('\\') + "\\";

            // Önce listeyi topla - toplam boyut ilerleme çubuğu için
            var dosyalar = new List<string>();
            long toplam = 0, yapilan = 0;
            // If enumeration fails partway, the files listed so far are still zipped; the error is
            // only logged.
            try
            {
                foreach (var yol in Directory.EnumerateFiles(kaynak, "*", SearchOption.AllDirectories))
                {
                    dosyalar.Add(yol);
                    try { toplam += new FileInfo(yol).Length; } catch { }
                }
            }
            catch (Exception ex) { L("   klasör listelenemedi: " + ex.Message); }

            // Last reported percent; progress is sent only when the integer percent changes, not
            // once per file.
            int son = -1;
            using (var zipStream = File.Create(hedefZip))
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                int sayac = 0;
                foreach (var yol in dosyalar)
                {
                    sayac++;
                    long boyut = 0;
                    try
                    {
                        boyut = new FileInfo(yol).Length;
                        // A path outside the root prefix falls back to its bare file name as the
                        // entry name.
                        string iceride = yol.StartsWith(kok, StringComparison.OrdinalIgnoreCase)
                            ? yol.Substring(kok.Length) : Path.GetFileName(yol);

                        // Dosyayı başkası kullanıyor olsa bile okumayı dener (SQL mdf/ldf, Outlook pst gibi)
                        using (var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // Already-compressed formats are stored as they are; every other file
                            // uses the fastest deflate level.
                            var cl = SikistirilmisTur.IsMatch(yol) ? CompressionLevel.NoCompression : CompressionLevel.Fastest;
                            var giris = zip.CreateEntry(iceride.Replace('\\', '/'), cl);
                            // Keeps the source file's modification time on the entry.
                            giris.LastWriteTime = File.GetLastWriteTime(yol);
                            using (var gs = giris.Open())
                                fs.CopyTo(gs, 1024 * 1024);
                        }
                    }
                    catch (Exception ex)
                    {
                        atlanan++;
                        if (atlanan <= 5) L("   atlandı: " + yol + " (" + ex.Message.Trim() + ")");
                    }
                    // A skipped file still adds its length if that could be read before the
                    // failure, so the progress bar moves past it.
                    yapilan += boyut;
                    if (adim != null)
                    {
                        // Percent of bytes done, capped at 99; 100 is reported only when the whole
                        // run ends. For example, 750 MB of 1,000 MB gives 75. An empty folder
                        // (toplam 0) stays at 0.
                        int yuzde = toplam <= 0 ? 0 : (int)Math.Min(99, yapilan * 100 / toplam);
                        if (yuzde != son)
                        {
                            son = yuzde;
                            I(yuzde, adim + " - sıkıştırılıyor (" + sayac.ToString("N0") + " / " + dosyalar.Count.ToString("N0") + " dosya)");
                        }
                    }
                }
            }
            return atlanan;
        }

        // Bağlantı kopması olarak yorumlanacak hatalar
        static bool BaglantiHatasi(Exception ex)
        {
            // Walks the whole InnerException chain, so a wrapped network exception still counts as
            // a lost connection.
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is WebException || e is IOException || e is SocketException) return true;
            return false;
        }

        /// <summary>
        /// Reason for the latest failed probe. It is static, so all instances share it. A
        /// successful probe clears it, and BaglantiyiBekle adds it to its periodic log line.
        /// </summary>
        static string sonBaglantiHatasi = "";

        // Bağlantıyı gerçekten dener: her adreste ayrı ayrı ve zaman aşımlı. WiFi "bağlı" görünse de
        // internet yoksa DNS asılı kalabilir.
        static bool BaglantiVar(string host)
        {
            // If the native call fails, the probe simply goes ahead without it.
            try { DnsFlushResolverCache(); } catch { }

            IPAddress[] adresler;
            try { adresler = Dns.GetHostAddresses(host); }
            catch (Exception ex) { sonBaglantiHatasi = "DNS: " + ex.Message.Trim(); return false; }
            if (adresler.Length == 0) { sonBaglantiHatasi = "DNS: adres yok"; return false; }

            // Bazı sistemlerde IPv6 çözümlenir ama IPv6 çıkışı yoktur; IPv4'ü önce dene
            var sirali = new List<IPAddress>();
            // IPv4 addresses come first, then all the others; DNS order is kept within each group.
            foreach (var a in adresler) if (a.AddressFamily == AddressFamily.InterNetwork) sirali.Add(a);
            foreach (var a in adresler) if (a.AddressFamily != AddressFamily.InterNetwork) sirali.Add(a);

            foreach (var ip in sirali)
            {
                try
                {
                    // Each address gets its own socket and an 8-second limit. The first TCP
                    // connect to port 443 that succeeds ends the probe with true.
                    using (var tcp = new TcpClient(ip.AddressFamily))
                    {
                        var sonuc = tcp.BeginConnect(ip, 443, null, null);
                        // On timeout, the using block disposes the socket, which abandons the
                        // pending connect, and the next address is tried.
                        if (sonuc.AsyncWaitHandle.WaitOne(8000))
                        {
                            tcp.EndConnect(sonuc);
                            if (tcp.Connected) { sonBaglantiHatasi = ""; return true; }
                        }
                        else sonBaglantiHatasi = ip + ": zaman aşımı";
                    }
                }
                catch (Exception ex) { sonBaglantiHatasi = ip + ": " + ex.Message.Trim(); }
            }
            // Every address failed; sonBaglantiHatasi holds the reason for the last one.
            return false;
        }

        // Yedeği bitirmek yerine bağlantı gelene kadar bekler (en fazla ~12 saat)
        bool BaglantiyiBekle(string host, string adim)
        {
            // The limit counts from here and includes probe time. The loop condition is checked
            // only between rounds, so the total wait can run one round past 720 minutes.
            var bas = DateTime.Now;
            // Önce bir kez daha dene (sadece bir titreme olabilir)
            if (BaglantiVar(host)) return true;

            L("   internet bağlantısı yok, bağlantı gelince devam edilecek (en fazla " + (EnUzunBeklemeDk / 60) + " saat beklenir)");

            var sonUyari = DateTime.Now;
            // Each round is 15 one-second sleeps that refresh the paused status text, then a probe
            // that can take up to 8 s per address.
            while ((DateTime.Now - bas).TotalMinutes < EnUzunBeklemeDk)
            {
                for (int i = 15; i > 0; i--)
                {
                    I(0, adim + " - DURAKLATILDI: internet bekleniyor (" + (int)(DateTime.Now - bas).TotalMinutes + " dk)");
                    Thread.Sleep(1000);
                }
                if (BaglantiVar(host))
                {
                    L("   bağlantı geri geldi (" + (int)(DateTime.Now - bas).TotalMinutes + " dk sonra), devam ediliyor");
                    // Short fixed pause after reconnecting, before the upload resumes.
                    Thread.Sleep(3000);
                    return true;
                }
                // Logs a still-waiting line about every 5 minutes rather than every round.
                if ((DateTime.Now - sonUyari).TotalMinutes >= 5)
                {
                    sonUyari = DateTime.Now;
                    L("   hâlâ bekleniyor (" + (int)(DateTime.Now - bas).TotalMinutes + " dk) - " + sonBaglantiHatasi);
                }
            }
            // The limit passed without a connection; Yukle turns this into an exception.
            return false;
        }

        /// <summary>
        /// Uploads one file, looping until it succeeds or a rule below rethrows. If the first
        /// attempt fails with a non-network error, the code logs in once more and retries. A
        /// network error waits for the NAS, drops pooled connections, logs in again and retries, up
        /// to EnFazlaDeneme attempts in total.
        /// </summary>
        void Yukle(NasIstemci nas, string dosya, string hedef, string adim)
        {
            int deneme = 1;
            while (true)
            {
                try
                {
                    // Reset on every attempt, so the first progress callback of a retry always
                    // reports.
                    int son = -1;
                    nas.Yukle(dosya, hedef, (g, t) =>
                    {
                        // A total of zero counts as 100%; otherwise, for example, 25 of 200 bytes
                        // gives 12.
                        int yuzde = t == 0 ? 100 : (int)(g * 100 / t);
                        if (yuzde != son) { son = yuzde; I(yuzde, adim + (deneme > 1 ? " - gönderiliyor (deneme " + deneme + ")" : "")); }
                    });
                    if (deneme > 1) L("   gönderim tamamlandı (" + deneme + ". denemede)");
                    return;
                }
                catch (Exception ex)
                {
                    // Oturum süresi dolmuş olabilir: yedek uzun sürüyorsa yeniden giriş yap
                    if (aktifAyar != null && !BaglantiHatasi(ex) && deneme == 1)
                    {
                        L("   NAS oturumu yenileniyor: " + ex.Message.Trim());
                        // If the re-login itself fails, the original upload exception is thrown
                        // instead.
                        try { nas.Giris(aktifAyar.Kullanici, Guvenlik.Coz(aktifAyar.SifreEnc)); }
                        catch { throw ex; }
                        deneme++;
                        // deneme was already raised, so continue skips the increment at the end of
                        // the loop.
                        continue;
                    }

                    // These end the upload by rethrowing: a non-network error after the first
                    // attempt, a run without stored settings, or the 30th attempt.
                    if (!BaglantiHatasi(ex) || aktifAyar == null || deneme >= EnFazlaDeneme) throw;

                    L("   bağlantı koptu: " + ex.Message.Trim());
                    // Fixed 10-second pause before the connection is probed.
                    Thread.Sleep(10000);

                    // The probe targets nas.Host, so waiting ends only when the NAS itself answers
                    // on port 443.
                    if (!BaglantiyiBekle(nas.Host, adim))
                        throw new Exception("İnternet bağlantısı " + (EnUzunBeklemeDk / 60) + " saat boyunca gelmedi: " + ex.Message.Trim());

                    // Asılı kalmış bağlantıları at, taze bağlantıyla devam et
                    try
                    {
                        // Closes pooled HTTP connections to the NAS under both the empty and the
                        // null group name, so the next attempt opens a new connection.
                        var sp = ServicePointManager.FindServicePoint(new Uri("https://" + nas.Host));
                        sp.CloseConnectionGroup("");
                        sp.CloseConnectionGroup(null);
                    }
                    catch { }
                    // A failed re-login is only logged; the next attempt then fails and comes back
                    // through this path.
                    try { nas.Giris(aktifAyar.Kullanici, Guvenlik.Coz(aktifAyar.SifreEnc)); }
                    catch (Exception gex) { L("   yeniden giriş olmadı: " + gex.Message.Trim()); }
                }
                deneme++;
            }
        }

        // Dosya bölünerek yüklenir, bağlantı kopunca tüm dosyayı değil yalnızca o anki parçayı yeniden yollar
        void ParcaliYukle(NasIstemci nas, string dosya, string hedef, string adim)
        {
            long toplam = new FileInfo(dosya).Length;
            // Keeps the count at 999 pieces or fewer, so three-digit suffixes always suffice: the
            // piece size is the larger of 100 MiB and ceil(size/999). A 250 MiB file uses 100 MiB
            // pieces.
            long parcaBoyutu = Math.Max(ParcaBoyutu, (toplam + 998) / 999);
            // A file no larger than one piece is uploaded whole, with no MD5 and no merge script.
            if (toplam <= parcaBoyutu) { Yukle(nas, dosya, hedef, adim); return; }

            // Ceiling division: 250 MiB with 100 MiB pieces gives 3 pieces.
            int adet = (int)((toplam + parcaBoyutu - 1) / parcaBoyutu);
            string ad = Path.GetFileName(dosya), yer = Path.GetDirectoryName(dosya);

            // MD5 of the whole file as lowercase hex; it goes into the merge script's header and
            // the log.
            I(0, adim + " - doğrulama kodu (MD5) hesaplanıyor...");
            string md5;
            using (var fs = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            using (var hesapla = MD5.Create()) md5 = BitConverter.ToString(hesapla.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();

            L("   " + adet + " parça halinde gönderiliyor (parça başı " + parcaBoyutu / (1024 * 1024) + " MB, MD5 " + md5 + ")");

            var arabellek = new byte[1024 * 1024];
            using (var kaynak = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                for (int i = 1; i <= adet; i++)
                {
                    // Piece names add .001, .002 and so on to the original name, which matches the
                    // pattern EskileriSil groups by.
                    string yol = Path.Combine(yer, ad + "." + i.ToString("000"));
                    try
                    {
                        // Seeks to the start of each piece and cuts it from the source. Only one
                        // piece file exists on disk at a time, and the finally deletes it even if
                        // the upload fails.
                        kaynak.Position = (i - 1) * parcaBoyutu;
                        using (var parca = File.Create(yol))
                        {
                            // The last piece is shorter: with 250 MiB and 100 MiB pieces, piece 3
                            // holds 50 MiB.
                            long kalan = Math.Min(parcaBoyutu, toplam - kaynak.Position);
                            while (kalan > 0)
                            {
                                int n = kaynak.Read(arabellek, 0, (int)Math.Min(arabellek.Length, kalan));
                                // Stops early if the source ends sooner than expected.
                                if (n <= 0) break;
                                parca.Write(arabellek, 0, n);
                                kalan -= n;
                            }
                        }
                        // Each piece has its own Yukle retry loop, so a dropped connection resends
                        // only the current piece.
                        Yukle(nas, yol, hedef, adim + " (parça " + i + "/" + adet + ")");
                    }
                    finally { try { File.Delete(yol); } catch { } }
                }
            }

            // Birleştirme dosyası: parçalar elle de tek tıkla birleştirilebilsin
            string cmd = Path.Combine(yer, ad + ".BIRLESTIR.cmd");
            try
            {
                // The script joins the pieces in order with binary copy, appending each to the
                // growing file. Any failed copy jumps to the error message. The header line
                // records the piece count, total size and MD5.
                var sb = new StringBuilder();
                sb.Append("@echo off\r\nrem LANLEDEX adet=").Append(adet).Append(" boyut=").Append(toplam).Append(" md5=").Append(md5).Append("\r\n");
                sb.Append("rem NAS'taki ZalleBex birlestirme gorevi parcalari otomatik birlestirir; bu dosya yalnizca elle birlestirme icindir.\r\n");
                sb.Append("chcp 65001 >nul\r\ncd /d \"%~dp0\"\r\n");
                sb.Append("echo Parcalar birlestiriliyor: ").Append(ad).Append("\r\n");
                sb.Append("copy /b \"").Append(ad).Append(".001\" \"").Append(ad).Append("\" >nul || goto hata\r\n");
                for (int i = 2; i <= adet; i++) sb.Append("copy /b \"").Append(ad).Append("\"+\"").Append(ad).Append(".").Append(i.ToString("000")).Append("\" \"").Append(ad).Append("\" >nul || goto hata\r\n");
                sb.Append("echo Tamam: ").Append(ad).Append("\r\npause\r\nexit /b 0\r\n:hata\r\necho HATA: parcalardan biri eksik, tum .0xx dosyalarini ayni klasore indirin.\r\npause\r\n");
                // UTF-8 without a BOM, so the script's first bytes are @echo off; chcp 65001 sets
                // the console to UTF-8 for non-ASCII names.
                File.WriteAllText(cmd, sb.ToString(), new UTF8Encoding(false));
                // Uploaded into the same folder as the pieces; the finally deletes the local copy.
                Yukle(nas, cmd, hedef, adim + " (birleştirme dosyası)");
            }
            finally { try { File.Delete(cmd); } catch { } }
        }

        /// <summary>
        /// Keeps the newest sakla backups of one source in a NAS folder and deletes the rest. A
        /// backup is the base name plus its .NNN pieces and its .BIRLESTIR.cmd, and all of them are
        /// deleted together. Errors are logged, never thrown.
        /// </summary>
        void EskileriSil(NasIstemci nas, string klasor, string onEk, string sonEk, int sakla)
        {
            try
            {
                // Group 1 is the base name: Sales_yyyyMMdd_HHmm.bak.gz.003 gives
                // Sales_yyyyMMdd_HHmm.bak.gz. The prefix must be followed directly by the digit
                // timestamp, so other prefixes that start the same way do not match.
                string kalip = "^(" + Regex.Escape(onEk) + @"_\d{8}_\d{4}" + Regex.Escape(sonEk) + @")(\.\d{3}|\.BIRLESTIR\.cmd)?$";
                var yedekler = new Regex(kalip, RegexOptions.IgnoreCase);

                // Parçalı veya birleştirme dosyalı yedekte birden çok NAS dosyası var, bunları yedek başına bir say
                var dosyalar = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (string a in nas.DosyaListesi(klasor))
                {
                    var m = yedekler.Match(a);
                    if (!m.Success) continue;
                    string baz = m.Groups[1].Value;
                    if (!dosyalar.ContainsKey(baz)) dosyalar[baz] = new List<string>();
                    dosyalar[baz].Add(a);
                }

                var sirali = new List<string>(dosyalar.Keys);
                // Names in a group differ only by the fixed-width timestamp, so the descending
                // sort puts the newest first. With sakla 3 and five backups, indices 3 and 4 (the
                // two oldest) are deleted; sakla 0 deletes all of them.
                sirali.Sort(StringComparer.OrdinalIgnoreCase);
                sirali.Reverse(); // tarihe göre sondan başa
                for (int i = sakla; i < sirali.Count; i++)
                {
                    // NAS paths are joined with '/'.
                    foreach (string a in dosyalar[sirali[i]]) nas.Sil(klasor + "/" + a);
                    L("   eski yedek silindi: " + sirali[i] + (dosyalar[sirali[i]].Count > 1 ? " (" + dosyalar[sirali[i]].Count + " parça)" : ""));
                }
            }
            catch (Exception ex) { L("   eski yedekler temizlenemedi: " + ex.Message); }
        }

        // Otomatik yedekte NAS'a giriş 1 dk arayla 10 kez denenir, elle başlatılan yedekte bir kez
        bool NasGiris(NasIstemci nas, Ayarlar a)
        {
            // Stored before any attempt so that Yukle can log in again later in the run.
            aktifAyar = a;
            // Automatic runs get 10 attempts one minute apart; manual runs get one.
            int son = Otomatik ? 10 : 1;
            for (int d = 1; d <= son; d++)
            {
                try { nas.Giris(a.Kullanici, Guvenlik.Coz(a.SifreEnc)); return true; }
                catch (Exception ex)
                {
                    // Only a WebException is retried; any other exception ends the login at once
                    // with the error message.
                    bool baglanti = !(ex is WebException);
                    L((d < son && !baglanti ? "NAS'a ulaşılamadı, 1 dk sonra tekrar denenecek: " : "HATA: NAS'a giriş yapılamadı: ") + ex.Message);
                    if (baglanti || d == son) return false;
                    Thread.Sleep(60 * 1000);
                }
            }
            return false;
        }

        /// <summary>
        /// Runs one backup task: log in, then each database, then each folder, one at a time. A
        /// failed item is logged, counted and added to basarisizlar without stopping the others.
        /// The finally logs out and writes the status summary, which is empty on full success.
        /// </summary>
        public void Calistir(Ayarlar a, YedekGorevi g)
        {
            gorevId = g.Id;
            L("========== Yedekleme başladı: " + g.Ad + " (" + Environment.MachineName + (Otomatik ? ", otomatik" : "") + ") ==========");
            // Minute-precision timestamp shared by every artifact of this run; it is the part that
            // EskileriSil and IlkYedekKontrol match.
            string zaman = DateTime.Now.ToString("yyyyMMdd_HHmm");
            // NAS folder for this machine, plus an optional task subfolder.
            string hedef = "/home/Yedekler/" + Guvenli(Environment.MachineName) + (g.NasAltKlasor.Length > 0 ? "/" + g.NasAltKlasor : "");
            string gecici = GeciciKlasor();

            var nas = new NasIstemci(a.Sunucu, a.SertifikaYoksay);
            var basarisizlar = new List<string>();
            // Total used in the [n/total] step labels; sira counts through the databases and then
            // the folders.
            int toplam = g.Veritabanlari.Count + g.Klasorler.Count;
            int sira = 0;
            I(0, "");

            L("NAS'a bağlanılıyor: " + a.Sunucu + " (" + a.Kullanici + ")");
            // A login failure returns before the try, so there is no logout, but the status is
            // still recorded.
            if (!NasGiris(nas, a)) { Hata++; DurumYaz("NAS'a bağlanılamadı"); return; }
            // Substring(5) drops "/home" so the log shows the path inside the user's home share.
            L("NAS girişi tamam. Hedef: homes/" + a.Kullanici + hedef.Substring(5));

            try
            {
                if (g.Veritabanlari.Count > 0)
                {
                    try
                    {
                        nas.KlasorOlustur(hedef + "/SQL");
                        // One SQL connection serves every database of the task. If it cannot be
                        // opened, the whole SQL part counts as a single failure.
                        using (var bag = new SqlConnection(Sql.Baglanti(a)))
                        {
                            bag.Open();
                            // When SikistirmaVar reports true, the .bak is sent as it is;
                            // otherwise it is gzipped locally first.
                            bool sikistirma = Sql.SikistirmaVar(bag);
                            foreach (string db in g.Veritabanlari)
                            {
                                sira++;
                                string adim = "[" + sira + "/" + toplam + "] " + db;
                                string dbAd = Guvenli(db), bak = Path.Combine(gecici, dbAd + "_" + zaman + ".bak"), gz = bak + ".gz";
                                try
                                {
                                    I(0, adim + " - SQL yedeği alınıyor..."); L("SQL yedek: " + db);
                                    Sql.Yedekle(bag, db, bak, sikistirma);
                                    string gonderilecek = sikistirma ? bak : gz;
                                    // The uncompressed .bak is deleted right after gzipping to
                                    // free temp space.
                                    if (!sikistirma) { I(0, adim + " - sıkıştırılıyor..."); Gzip(bak, gz); File.Delete(bak); }
                                    L("   " + Path.GetFileName(gonderilecek) + " (" + (new FileInfo(gonderilecek).Length / 1048576.0).ToString("0.0") + " MB) NAS'a gönderiliyor...");
                                    ParcaliYukle(nas, gonderilecek, hedef + "/SQL", adim + " - NAS'a gönderiliyor");
                                    // Runs before the local file is deleted, because
                                    // IlkYedekKontrol uploads from it.
                                    if (a.IlkYedekSakla) IlkYedekKontrol(nas, hedef, gonderilecek, dbAd, adim);
                                    File.Delete(gonderilecek);
                                    L("   TAMAM");
                                    Basari++;
                                    // Pruning runs only after a successful upload, with the suffix
                                    // of the form just sent, so a failed item leaves older backups
                                    // alone.
                                    EskileriSil(nas, hedef + "/SQL", dbAd, sikistirma ? ".bak" : ".bak.gz", g.Sakla);
                                }
                                catch (Exception ex)
                                {
                                    L("   HATA (" + db + "): " + ex.Message);
                                    basarisizlar.Add(db); Hata++;
                                }
                                finally { try { if (File.Exists(bak)) File.Delete(bak); if (File.Exists(gz)) File.Delete(gz); } catch { } }
                            }
                        }
                    }
                    catch (Exception ex) { L("HATA: SQL Server'a bağlanılamadı (" + a.SqlSunucu + "): " + ex.Message); basarisizlar.Add("SQL bağlantısı"); Hata++; }
                }

                if (g.Klasorler.Count > 0)
                {
                    // A failed folder creation is only logged, and each folder is still attempted.
                    try { nas.KlasorOlustur(hedef + "/Klasorler"); }
                    catch (Exception ex) { L("HATA: " + ex.Message); }
                    foreach (string kl in g.Klasorler)
                    {
                        sira++;
                        string ad = Guvenli(new DirectoryInfo(kl).Name);
                        // A drive root such as D:\ becomes "D__" in Guvenli and is renamed
                        // Surucu_D. Any name that ends in '_' or is empty gets the same treatment.
                        if (ad.Length == 0 || ad.EndsWith(":") || ad.EndsWith("_")) ad = "Surucu_" + Guvenli(kl.Substring(0, 1));
                        string adim = "[" + sira + "/" + toplam + "] " + Path.GetFileName(kl.TrimEnd('\\'));
                        string zip = Path.Combine(gecici, ad + "_" + zaman + ".zip");
                        try
                        {
                            // A missing folder counts as that item's failure.
                            if (!Directory.Exists(kl)) throw new Exception("klasör bulunamadı");
                            I(0, adim + " - sıkıştırılıyor..."); L("Klasör yedek: " + kl);
                            int atlanan = KlasorZiple(kl, zip, adim);
                            if (atlanan > 0) L("   " + atlanan + " dosya açık/kilitli olduğu için atlandı");
                            L("   " + Path.GetFileName(zip) + " (" + (new FileInfo(zip).Length / 1048576.0).ToString("0.0") + " MB) NAS'a gönderiliyor...");
                            ParcaliYukle(nas, zip, hedef + "/Klasorler", adim + " - NAS'a gönderiliyor");
                            if (a.IlkYedekSakla) IlkYedekKontrol(nas, hedef, zip, ad, adim);
                            L("   TAMAM");
                            Basari++;
                            // The .zip suffix matches the archive name built above.
                            EskileriSil(nas, hedef + "/Klasorler", ad, ".zip", g.Sakla);
                        }
                        catch (Exception ex) { L("   HATA (" + kl + "): " + ex.Message); basarisizlar.Add(Path.GetFileName(kl.TrimEnd('\\'))); Hata++; }
                        finally { try { if (File.Exists(zip)) File.Delete(zip); } catch { } }
                    }
                }

                L("Bitti. Başarılı: " + Basari + "  Hatalı: " + Hata);
                I(100, Hata == 0 ? "Yedekleme tamamlandı" : "Yedekleme hatalarla bitti");

                // Son 300 log satırı NAS'a da yüklensin
                try
                {
                    // Copies the last 300 lines of the local log, or all of them if there are
                    // fewer, to the task's NAS folder. The whole step is best-effort.
                    string log = Path.Combine(gecici, "son_yedek_log.txt");
                    string[] tum = File.ReadAllLines(Ayarlar.LogDosyasi, Encoding.UTF8);
                    // For example, 1,250 lines gives a start of 950 and 300 copied lines.
                    int bas = Math.Max(0, tum.Length - 300);
                    var son = new string[tum.Length - bas];
                    Array.Copy(tum, bas, son, 0, son.Length);
                    File.WriteAllLines(log, son, Encoding.UTF8);
                    // Direct upload without Yukle's retries; any failure is swallowed.
                    nas.Yukle(log, hedef, null);
                    File.Delete(log);
                }
                catch { }
            }
            finally
            {
                // Runs after a successful login whether or not items failed.
                nas.Cikis();
                DurumYaz(basarisizlar.Count == 0 ? "" : "Hatalı: " + string.Join(", ", basarisizlar.ToArray()));
            }
        }

        // Aynı kaynağın ilk yedeği Kalici/Ilk_Yedekler altında kalıcı olarak saklanır
        void IlkYedekKontrol(NasIstemci nas, string kok, string dosya, string onEk, string adim)
        {
            // Uploads this artifact to Ilk_Yedekler only if no file there starts with the same
            // prefix and timestamp pattern, so each source keeps its first backup. Failures are
            // logged and never stop the run.
            try
            {
                string ilkKlasor = KaliciKok + "/Ilk_Yedekler";
                // Pieces and merge scripts of an earlier first backup also match, so a first
                // backup that was split counts as present.
                var kalip = new Regex("^" + Regex.Escape(onEk) + @"_\d{8}_\d{4}\.", RegexOptions.IgnoreCase);
                var mevcut = nas.DosyaListesi(ilkKlasor).FindAll(n => kalip.IsMatch(n));
                if (mevcut.Count > 0) return;
                ParcaliYukle(nas, dosya, ilkKlasor, adim + " - ilk yedek kalıcı olarak saklanıyor");
                L("   ilk yedek kalıcı olarak saklandı: Kalici/Ilk_Yedekler/" + Path.GetFileName(dosya));
            }
            catch (Exception ex) { L("   ilk yedek kopyalanamadı: " + ex.Message); }
        }

        /// <summary>
        /// Root of this machine's permanent backups, inside the same machine folder as the task
        /// folders.
        /// </summary>
        public static string KaliciKok
        {
            get { return "/home/Yedekler/" + Guvenli(Environment.MachineName) + "/Kalici"; }
        }

        /// <summary>
        /// Makes a one-off permanent backup into a new folder named by timestamp and optional
        /// description. It follows Calistir's per-item flow but does no pruning and writes no
        /// status record. A BILGI.txt summary is uploaded last.
        /// </summary>
        public void KaliciCalistir(Ayarlar a, string aciklama, List<string> dbler, List<string> klasorler)
        {
            string zaman = DateTime.Now.ToString("yyyyMMdd_HHmm");
            // For example, the description "Year end" gives a folder name of the timestamp
            // followed by _Year_end.
            string ad = zaman + (string.IsNullOrEmpty(aciklama) ? "" : "_" + Guvenli(aciklama));
            string hedef = KaliciKok + "/" + ad;
            L("========== Kalıcı yedek başladı: " + ad + " ==========");
            string gecici = GeciciKlasor();
            var nas = new NasIstemci(a.Sunucu, a.SertifikaYoksay);
            int toplam = dbler.Count + klasorler.Count;
            int sira = 0;
            I(0, "");
            // Returns before the try, so there is no logout and no summary.
            if (!NasGiris(nas, a)) { Hata++; return; }

            try
            {
                nas.KlasorOlustur(hedef);
                var bilgi = new StringBuilder();
                bilgi.AppendLine("ZalleBex kalıcı yedek");
                bilgi.AppendLine("Açıklama   : " + aciklama);
                bilgi.AppendLine("Tarih      : " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                bilgi.AppendLine("Bilgisayar : " + Environment.MachineName);
                bilgi.AppendLine("Windows    : " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"));
                bilgi.AppendLine("SQL Server : " + a.SqlSunucu);
                bilgi.AppendLine();

                if (dbler.Count > 0)
                {
                    try
                    {
                        using (var bag = new SqlConnection(Sql.Baglanti(a)))
                        {
                            bag.Open();
                            // Only the first line of @@VERSION is kept; if the query fails, the
                            // line is left out.
                            try { bilgi.AppendLine("SQL sürümü : " + new SqlCommand("SELECT @@VERSION", bag).ExecuteScalar().ToString().Split('\n')[0].Trim()); }
                            catch { }
                            bool sikistirma = Sql.SikistirmaVar(bag);
                            foreach (string db in dbler)
                            {
                                sira++;
                                string adim = "[" + sira + "/" + toplam + "] " + db;
                                string bak = Path.Combine(gecici, Guvenli(db) + "_" + zaman + ".bak"), gz = bak + ".gz";
                                try
                                {
                                    I(0, adim + " - SQL yedeği alınıyor..."); L("SQL yedek: " + db);
                                    Sql.Yedekle(bag, db, bak, sikistirma);
                                    string gonderilecek = sikistirma ? bak : gz;
                                    if (!sikistirma) { I(0, adim + " - sıkıştırılıyor..."); Gzip(bak, gz); File.Delete(bak); }
                                    ParcaliYukle(nas, gonderilecek, hedef + "/SQL", adim + " - NAS'a gönderiliyor");
                                    // Only items that succeed are listed in the summary; failures
                                    // appear in the log and in the Sonuç count.
                                    bilgi.AppendLine("Veritabanı : " + db + "  ->  SQL/" + Path.GetFileName(gonderilecek));
                                    L("   TAMAM (" + Path.GetFileName(gonderilecek) + ")");
                                    Basari++;
                                }
                                catch (Exception ex) { L("   HATA (" + db + "): " + ex.Message); Hata++; }
                                finally { try { if (File.Exists(bak)) File.Delete(bak); if (File.Exists(gz)) File.Delete(gz); } catch { } }
                            }
                        }
                    }
                    catch (Exception ex) { L("HATA: SQL Server'a bağlanılamadı: " + ex.Message); Hata++; }
                }

                foreach (string kl in klasorler)
                {
                    sira++;
                    string kad = Guvenli(new DirectoryInfo(kl).Name);
                    if (kad.Length == 0 || kad.EndsWith(":") || kad.EndsWith("_")) kad = "Surucu_" + Guvenli(kl.Substring(0, 1));
                    string adim = "[" + sira + "/" + toplam + "] " + Path.GetFileName(kl.TrimEnd('\\'));
                    string zip = Path.Combine(gecici, kad + "_" + zaman + ".zip");
                    try
                    {
                        if (!Directory.Exists(kl)) throw new Exception("klasör bulunamadı");
                        I(0, adim + " - sıkıştırılıyor..."); L("Klasör yedek: " + kl);
                        int atlanan = KlasorZiple(kl, zip, adim);
                        if (atlanan > 0) L("   " + atlanan + " dosya açık/kilitli olduğu için atlandı");
                        ParcaliYukle(nas, zip, hedef + "/Klasorler", adim + " - NAS'a gönderiliyor");
                        // Records how many locked or open files were skipped for this folder.
                        bilgi.AppendLine("Klasör     : " + kl + "  ->  Klasorler/" + Path.GetFileName(zip) + (atlanan > 0 ? "  (" + atlanan + " açık dosya atlandı)" : ""));
                        // The zip's size is read here because the finally deletes it.
                        L("   TAMAM (" + Path.GetFileName(zip) + ", " + (new FileInfo(zip).Length / 1048576.0).ToString("0.0") + " MB)");
                        Basari++;
                    }
                    catch (Exception ex) { L("   HATA (" + kl + "): " + ex.Message); Hata++; }
                    finally { try { if (File.Exists(zip)) File.Delete(zip); } catch { } }
                }

                bilgi.AppendLine();
                // The counters also include earlier runs on this instance, because they are never
                // reset.
                bilgi.AppendLine("Sonuç      : " + Basari + " başarılı, " + Hata + " hatalı");
                string bilgiDosyasi = Path.Combine(gecici, "BILGI.txt");
                File.WriteAllText(bilgiDosyasi, bilgi.ToString(), Encoding.UTF8);
                // If the summary upload fails, the error is ignored and the local file is still
                // deleted.
                try { nas.Yukle(bilgiDosyasi, hedef, null); } catch { }
                File.Delete(bilgiDosyasi);

                L("Kalıcı yedek bitti. Başarılı: " + Basari + "  Hatalı: " + Hata + "  (NAS: Yedekler/" + Guvenli(Environment.MachineName) + "/Kalici/" + ad + ")");
                I(100, Hata == 0 ? "Kalıcı yedek tamamlandı" : "Kalıcı yedek hatalarla bitti");
            }
            finally
            {
                nas.Cikis();
            }
        }

        // İlk yedekler "ILK|", elle alınan kalıcı yedekler "EL|" ön ekiyle, yeniden eskiye
        public static List<string> KaliciListesi(Ayarlar a)
        {
            // Lists permanent backups: files in Ilk_Yedekler with the ILK| prefix in NAS order,
            // then manual backup folders newest first with the EL| prefix. Login errors reach the
            // caller; logout happens only after a successful login.
            var nas = new NasIstemci(a.Sunucu, a.SertifikaYoksay);
            nas.Giris(a.Kullanici, Guvenlik.Coz(a.SifreEnc));
            try
            {
                List<string> klasorler = nas.KlasorListesi(KaliciKok);
                List<string> ilkler = nas.DosyaListesi(KaliciKok + "/Ilk_Yedekler");
                // Ilk_Yedekler sits under the same root but is not a manual backup.
                klasorler.Remove("Ilk_Yedekler");
                klasorler.Sort(StringComparer.OrdinalIgnoreCase);
                // Folder names start with the timestamp, so sorting descending puts the newest
                // first.
                klasorler.Reverse();
                var liste = new List<string>();
                foreach (string s in ilkler) liste.Add("ILK|" + s);
                foreach (string s in klasorler) liste.Add("EL|" + s);
                return liste;
            }
            finally { nas.Cikis(); }
        }

        /// <summary>
        /// Saves the time, the counters, the automatic flag and the summary under gorevId; an empty
        /// summary means no item failed.
        /// </summary>
        void DurumYaz(string ozet)
        {
            new Durum { SonYedek = DateTime.Now, Basari = Basari, Hata = Hata, Ozet = ozet, Otomatik = Otomatik }.Kaydet(gorevId);
        }
    }
}
