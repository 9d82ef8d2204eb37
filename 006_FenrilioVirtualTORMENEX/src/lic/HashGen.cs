/*
 * Hashes a string with any HashAlgorithm the caller supplies and compares digests as hex text,
 * ignoring case.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fenrilio.Virtual.TORMENEX.lic
{
    public class HashGen
    {

        /// <summary>
        /// The caller owns the algorithm instance, which is used here but not disposed. Input is
        /// hashed as UTF-8, so a 32-byte SHA-256 digest, for example, becomes 64 hex characters.
        /// </summary>
        public static string GetHash(HashAlgorithm hashAlgorithm, string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // x2 writes two lowercase digits per byte with a leading zero, so 0x0A becomes
                // "0a" and the output length stays fixed at twice the digest length.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        // Verify a hash against a string.
        public static bool VerifyHash(HashAlgorithm hashAlgorithm, string input, string hash)
        {
            // Hash the input.
            string hashOfInput = GetHash(hashAlgorithm, input);

            // Create a StringComparer an compare the hashes.
            return StringComparer.OrdinalIgnoreCase.Compare(hashOfInput, hash) == 0;
        }
    }
}
