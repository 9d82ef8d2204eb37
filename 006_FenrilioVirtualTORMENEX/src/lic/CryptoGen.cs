/*
 * Encrypts and decrypts strings with Rijndael in CBC mode with PKCS7 padding, using one key and IV
 * fetched from a native library when the class is first used. Text is converted as UTF-16 before
 * encryption and after decryption. The Base64 methods wrap the byte-level ones for string
 * transport.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Management;
using System.Runtime.InteropServices; // DllImport

namespace Fenrilio.Virtual.TORMENEX.lic
{
    public static class CryptoGen
    {
        private const int KeySize = 128;

        [DllImport("license.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void key(byte[] key);

        [DllImport("license.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void iv(byte[] iv);

        static CryptoGen()
        {
            InitializeRijndaelManaged();

            // Static field initializers run before this constructor body, so LRijndaelManaged
            // already exists here. Each native call fills a 24-byte buffer, which is read as ASCII
            // Base64 text and decoded into the key or IV. Any failure here makes every later use
            // of the class throw TypeInitializationException.
            LRijndaelManaged.Key = Convert.FromBase64String(ReadKey());
            LRijndaelManaged.IV = Convert.FromBase64String(ReadIV());
        }

        static RijndaelManaged LRijndaelManaged = new RijndaelManaged();
        static UnicodeEncoding LUnicodeEncoding = new UnicodeEncoding();

        private static void InitializeRijndaelManaged()
        {
            LRijndaelManaged.Mode = CipherMode.CBC;
            LRijndaelManaged.Padding = PaddingMode.PKCS7;
        }

        private static string ReadKey()
        {
            var key = new byte[24];
            CryptoGen.key(key);
            return Encoding.ASCII.GetString(key);
        }

        private static string ReadIV()
        {
            var iv = new byte[24];
            CryptoGen.iv(iv);
            return Encoding.ASCII.GetString(iv);
        }

        /// <summary>
        /// Each call builds a new decryptor from the shared key and IV, so calls share no transform
        /// state. A wrong key or damaged cipher text can make TransformFinalBlock throw
        /// CryptographicException on padding.
        /// </summary>
        public static string Decrypt(byte[] cipher)
        {
            Byte[] bPlain = LRijndaelManaged.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
            return LUnicodeEncoding.GetString(bPlain);
        }

        public static string DecryptFromBase64String(string base64cipher)
        {
            return Decrypt(Convert.FromBase64String(base64cipher));
        }

        /// <summary>
        /// Plain text is encoded as UTF-16, two bytes per char, and padded to the 16-byte block
        /// size. For example, 5 chars give 10 bytes, which pad to 16 bytes of cipher text.
        /// </summary>
        public static Byte[] EncryptToByte(string plain)
        {
            ICryptoTransform iCryptoTransform = LRijndaelManaged.CreateEncryptor();
            Byte[] bPlain = LUnicodeEncoding.GetBytes(plain);
            return iCryptoTransform.TransformFinalBlock(bPlain, 0, bPlain.Length);
        }

        public static string EncryptToBase64String(string plain)
        {
            return Convert.ToBase64String(EncryptToByte(plain));
        }

        /// <summary>
        /// Returns the key in Base64 as it is held after the static constructor; GetIV does the
        /// same for the IV.
        /// </summary>
        public static string GetKey()
        {
            return Convert.ToBase64String(LRijndaelManaged.Key);
        }

        public static string GetIV()
        {
            return Convert.ToBase64String(LRijndaelManaged.IV);
        }
    }
}
