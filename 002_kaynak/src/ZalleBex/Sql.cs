using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace ZalleBex
{
    internal class DbBilgi
    {
        public string Ad;
        public double BoyutMB;
        public DateTime SonYedek;
        public bool Sistem;
    }

    internal static class Sql
    {
        /// <summary>
        /// Both registry views are read because 32-bit and 64-bit instances register separately.
        /// Duplicates are dropped, and a missing key or registry error skips that view.
        /// </summary>
        public static List<string> Instancelar()
        {
            List<string> l = new List<string>();
            foreach (RegistryView gorunum in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey kok = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, gorunum))
                    using (RegistryKey k = kok.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL"))
                    {
                        if (k == null) continue;
                        foreach (string ad in k.GetValueNames())
                        {
                            // The default instance MSSQLSERVER is addressed as ".", and named ones
                            // as ".\NAME".
                            string tam = ad == "MSSQLSERVER" ? "." : ".\\" + ad;
                            if (!l.Contains(tam)) l.Add(tam);
                        }
                    }
                }
                catch { }
            }
            return l;
        }

        public static string Baglanti(Ayarlar a)
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
            sb.DataSource = a.SqlSunucu;
            sb.InitialCatalog = "master";
            // Connect timeout is in seconds.
            sb.ConnectTimeout = 15;
            if (a.SqlWindows) sb.IntegratedSecurity = true;
            else { sb.UserID = a.SqlKullanici; sb.Password = Guvenlik.Coz(a.SqlSifreEnc); }
            return sb.ConnectionString;
        }

        public static List<DbBilgi> Veritabanlari(string baglanti)
        {
            List<DbBilgi> l = new List<DbBilgi>();
            using (SqlConnection c = new SqlConnection(baglanti))
            {
                c.Open();
                // Dosya boyutu ve son yedek tarihi
                string sql =
                    "SELECT d.name, d.database_id, " +
                    " CAST((SELECT SUM(CAST(mf.size AS bigint)) FROM sys.master_files mf WHERE mf.database_id = d.database_id) * 8 / 1024.0 AS float) AS mb " +
                    "FROM sys.databases d WHERE d.name <> 'tempdb' AND d.state_desc = 'ONLINE' AND d.source_database_id IS NULL " +
                    "ORDER BY CASE WHEN d.database_id <= 4 THEN 1 ELSE 0 END, d.name";
                using (SqlDataReader r = new SqlCommand(sql, c).ExecuteReader())
                {
                    while (r.Read())
                    {
                        DbBilgi d = new DbBilgi();
                        d.Ad = r.GetString(0);
                        d.Sistem = r.GetInt32(1) <= 4;
                        // A NULL size becomes 0.
                        d.BoyutMB = r.IsDBNull(2) ? 0 : r.GetDouble(2);
                        d.SonYedek = DateTime.MinValue;
                        l.Add(d);
                    }
                }
                // Only full backups (type 'D') count. If msdb cannot be read, every SonYedek stays
                // DateTime.MinValue.
                try
                {
                    using (SqlDataReader r = new SqlCommand(
                        "SELECT database_name, MAX(backup_finish_date) FROM msdb.dbo.backupset WHERE type = 'D' GROUP BY database_name", c).ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string ad = r.GetString(0);
                            foreach (DbBilgi d in l)
                                if (d.Ad == ad && !r.IsDBNull(1)) d.SonYedek = r.GetDateTime(1);
                        }
                    }
                }
                catch { }
            }
            return l;
        }

        public static bool SikistirmaVar(SqlConnection c)
        {
            using (SqlDataReader r = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('EngineEdition') AS int), CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50))", c).ExecuteReader())
            {
                r.Read();
                if (r.GetInt32(0) == 4) return false;            // Express
                string ver = r.GetString(1);
                int major = int.Parse(ver.Split('.')[0]);
                if (major < 10) return false;                    // 2008 öncesi — sıkıştırma 2008'de
                // Example: "10.0.5500" has major 10 and minor 0 below 50, so it is false unless
                // the edition is 3. "10.50.x" passes.
                if (major == 10 && int.Parse(ver.Split('.')[1]) < 50 && r.GetInt32(0) != 3) return false; // 2008'de yalnız Enterprise
                return true;
            }
        }

        public static void Yedekle(SqlConnection c, string db, string dosya, bool sikistir)
        {
            // Bracket escaping turns db name "a]b" into [a]]b], and the file path goes in as a
            // parameter. INIT overwrites existing backup sets in the file.
            string sql = "BACKUP DATABASE [" + db.Replace("]", "]]") + "] TO DISK = @d WITH INIT, CHECKSUM" +
                         (sikistir ? ", COMPRESSION" : "");
            SqlCommand k = new SqlCommand(sql, c);
            // 0 removes the command timeout, since a backup can run for any length of time.
            k.CommandTimeout = 0;
            k.Parameters.AddWithValue("@d", dosya);
            k.ExecuteNonQuery();
        }

        /// <summary>NT AUTHORITY\SYSTEM hesabı için SQL girişi açar ve ona sysadmin rolünü verir.</summary>
        public static void SystemYetkisiVer(string baglanti)
        {
            using (SqlConnection c = new SqlConnection(baglanti))
            {
                c.Open();
                new SqlCommand(
                    "IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'NT AUTHORITY\\SYSTEM') " +
                    "CREATE LOGIN [NT AUTHORITY\\SYSTEM] FROM WINDOWS; " +
                    "EXEC sp_addsrvrolemember N'NT AUTHORITY\\SYSTEM', N'sysadmin';", c).ExecuteNonQuery();
            }
        }
    }
}
