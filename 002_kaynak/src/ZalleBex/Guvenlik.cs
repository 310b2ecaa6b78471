/*
 * Encrypts and decrypts stored secrets, such as the NAS and SQL passwords, with Windows DPAPI at
 * machine scope and keeps the result as Base64 text. Empty input gives an empty string in both
 * directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalleBex
{
    internal static class Guvenlik
    {
        /// <summary>
        /// Fixed extra entropy passed to both Protect and Unprotect. Data protected with another
        /// value, or on another machine, makes Coz return "".
        /// </summary>
        private static readonly byte[] Ek = Encoding.UTF8.GetBytes("ZalleBex-2026");
        public static string Sifrele(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            byte[] d = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Ek, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(d);
        }
        public static string Coz(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                byte[] d = ProtectedData.Unprotect(Convert.FromBase64String(s), Ek, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(d);
            }
            catch { return ""; }
        }
    }
}
