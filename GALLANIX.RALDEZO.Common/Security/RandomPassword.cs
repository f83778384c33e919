using System;
using System.Linq;
using System.Security.Cryptography;
using GALLANIX.RALDEZO.Common.Localization;

namespace GALLANIX.RALDEZO.Common.Security
{
    /// <summary>
    /// Passwords of letters, digits and RFC 5322 symbols (AlphaNumericGenerator), drawn with a
    /// cryptographic random number generator.
    /// </summary>
    public static class RandomPassword
    {
        public const int DefaultMinLength = 12;
        public const int DefaultMaxLength = 16;

        private static readonly char[] Alphabet = new AlphaNumericGenerator().GetAlphabet().ToArray();

        public static string Generate()
        {
            return Generate(DefaultMinLength, DefaultMaxLength);
        }

        public static string Generate(int length)
        {
            return Generate(length, length);
        }

        public static string Generate(int minLength, int maxLength)
        {
            minLength.ArgumentNotZeroOrNegativeValue(nameof(minLength));
            if (maxLength < minLength)
            {
                throw new ArgumentOutOfRangeException(nameof(maxLength));
            }

            using (var random = new RNGCryptoServiceProvider())
            {
                var length = minLength + Next(random, maxLength - minLength + 1);
                return new string(Enumerable.Range(0, length).Select(i => Alphabet[Next(random, Alphabet.Length)]).ToArray());
            }
        }

        private static int Next(RandomNumberGenerator random, int exclusiveMax)
        {
            var bytes = new byte[4];
            random.GetBytes(bytes);
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)exclusiveMax);
        }
    }
}
