// Stand-in for the vendor's Paytm checksum .NET library (not the real product): only the members src/ calls.
// Own scheme: 4-char random salt; SHA-256 (hex) over the parameters sorted by key, values joined with '|'
// (CHECKSUMHASH skipped), then '|' + salt; hash + salt is AES-256-CBC encrypted with a key derived from the
// merchant key (SHA-256 of it) and a random IV; the checksum is base64(IV + ciphertext).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace paytm
{
    public static class CheckSum
    {
        const string SaltChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static string generateCheckSum(string key, Dictionary<string, string> parameters)
        {
            return Sign(key, Join(parameters));
        }

        static string Sign(string key, string body)
        {
            var salt = new StringBuilder();
            var rnd = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
            foreach (byte b in rnd) salt.Append(SaltChars[b % SaltChars.Length]);
            return Encrypt(key, Hash(body, salt.ToString()) + salt);
        }

        public static bool verifyCheckSum(string key, Dictionary<string, string> parameters, string checksum)
        {
            return Verify(key, Join(parameters), checksum);
        }

        static bool Verify(string key, string body, string checksum)
        {
            try
            {
                string plain = Decrypt(key, checksum);
                if (plain.Length != 68) return false;
                string salt = plain.Substring(64);
                return plain.Substring(0, 64) == Hash(body, salt);
            }
            catch (CryptographicException) { return false; }
            catch (FormatException) { return false; }
        }

        static string Join(Dictionary<string, string> parameters)
        {
            return string.Join("|", parameters.Where(p => p.Key != "CHECKSUMHASH")
                .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value ?? ""));
        }

        static string Hash(string body, string salt)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(body + "|" + salt));
                return string.Concat(h.Select(b => b.ToString("x2")));
            }
        }

        static Aes NewAes(string key)
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create()) aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        static string Encrypt(string key, string plain)
        {
            using (var aes = NewAes(key))
            {
                // This stub uses a random IV for each checksum and takes the AES key from SHA-256
                // of the merchant key. The vendor library uses the merchant key itself with a
                // fixed IV, so the two cannot verify each other's checksums.
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(plain);
                byte[] c;
                using (var enc = aes.CreateEncryptor()) c = enc.TransformFinalBlock(data, 0, data.Length);
                return Convert.ToBase64String(aes.IV.Concat(c).ToArray());
            }
        }

        static string Decrypt(string key, string checksum)
        {
            byte[] all = Convert.FromBase64String(checksum ?? "");
            if (all.Length < 32) return "";
            using (var aes = NewAes(key))
            {
                aes.IV = all.Take(16).ToArray();
                using (var dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(all, 16, all.Length - 16));
            }
        }
    }
}
