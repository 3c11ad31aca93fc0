/*
 * Builds random strings of letters and digits from cryptographic random bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EvnoLio
{
    public class RandomStringGenerator
    {
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static string Generate(int length)
        {
            // A length of zero or less throws instead of returning an empty string.
            if (length <= 0) throw new ArgumentException("Length must be greater than zero.", nameof(length));

            StringBuilder result = new StringBuilder(length);
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] randomBytes = new byte[length];
                rng.GetBytes(randomBytes);

                for (int i = 0; i < length; i++)
                {
                    // Each byte is reduced modulo the 62 characters, e.g. byte 200 gives 200 % 62
                    // = 14, the letter 'O'.
                    result.Append(Chars[randomBytes[i] % Chars.Length]);
                }
            }

            return result.ToString();
        }
    }
}
