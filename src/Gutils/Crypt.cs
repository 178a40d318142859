/*
 * Encrypts and decrypts strings with AES, using one key and one IV derived once, when the class
 * loads, through Rfc2898DeriveBytes. Encrypt and Decrypt work on standard base64, and the
 * query-string pair converts to and from a URL-safe form without '=' padding. Null or empty input
 * decrypts to "", and DecryptForQueryString also turns any failure into "".
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace bratalix.Gutils
{
    public class Crypt
    {
        /// <summary>
        /// Bytes 0-31 become the AES-256 key and bytes 32-47 the IV, both cut out by Slice.
        /// </summary>
        private static readonly byte[] key = new Rfc2898DeriveBytes("bratalix-portal", Encoding.UTF8.GetBytes("bratalix-salt"), 1000).GetBytes(48);

        public string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform enc = aes.CreateEncryptor(Slice(0, 32), Slice(32, 16)))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                return Convert.ToBase64String(enc.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            using (Aes aes = Aes.Create())
            using (ICryptoTransform dec = aes.CreateDecryptor(Slice(0, 32), Slice(32, 16)))
            {
                byte[] cipher = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(dec.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        public string EncryptForQueryString(string text)
        {
            return Encrypt(text).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public string DecryptForQueryString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            // A '+' arrives as a space once a query string is decoded, so spaces are turned back
            // into '+' before the URL-safe characters are mapped back.
            string b64 = text.Trim().Replace(' ', '+').Replace('-', '+').Replace('_', '/').TrimEnd('=');
            try
            {
                // Restores the padding, e.g. 22 characters get (4 - 22 % 4) % 4 = 2 '=' signs and
                // 24 characters get none.
                return Decrypt(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
            }
            catch (Exception)
            {
                // a link whose value was not made by EncryptForQueryString names no one
                return "";
            }
        }

        private static byte[] Slice(int start, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(key, start, part, 0, length);
            return part;
        }
    }
}
