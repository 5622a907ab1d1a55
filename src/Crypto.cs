using System;
using System.Security.Cryptography;

namespace com.calranix.util
{
    /// <summary>
    /// Checksums, random numbers and HMACs of the protocol. The frame checksum is CRC-16/CCITT-FALSE
    /// (polynomial 0x1021, initial value 0xFFFF, no reflection), sent high byte first.
    /// </summary>
    internal static class Crypto
    {
        /// <summary>
        /// Mx is the sender's random number, Zx the HMAC that proves it knows the secret.
        /// </summary>
        internal sealed class SecretHolder
        {
            public SecretHolder(byte[] mx, byte[] zx)
            {
                Mx = mx;
                Zx = zx;
            }

            public byte[] Mx { get; private set; }
            public byte[] Zx { get; private set; }
        }

        /// <summary>
        /// CRC of data[start..end), end exclusive.
        /// </summary>
        public static int Crc(byte[] data, int start, int end)
        {
            int crc = 0xFFFF;
            for (int i = start; i < end; i++)
            {
                crc ^= data[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (crc << 1) ^ 0x1021 : crc << 1;
                }
            }
            return crc & 0xFFFF;
        }

        public static byte[] ProcessCrc(int crc)
        {
            return new byte[] {(byte) (crc >> 8), (byte) crc};
        }

        public static int GetCrc(byte[] crcBytes)
        {
            return (crcBytes[0] << 8) | crcBytes[1];
        }

        public static byte[] GetRandomBytes(int count)
        {
            return RandomNumberGenerator.GetBytes(count);
        }

        public static byte[] HashHMAC256(byte[] key, byte[] data)
        {
            return HMACSHA256.HashData(key, data);
        }

        /// <summary>
        /// Mx is fresh random bytes as long as the secret; Zx is HMAC-SHA256 keyed with the secret
        /// over Mx followed by the other side's random number.
        /// </summary>
        public static SecretHolder Hmac(byte[] secret, byte[] random)
        {
            byte[] mx = GetRandomBytes(secret.Length);
            return new SecretHolder(mx, HashHMAC256(secret, Concat(mx, random)));
        }

        /// <summary>
        /// True when zx is the HMAC that Hmac gives for mx and our random number.
        /// </summary>
        public static bool VerifyHmac(byte[] random, byte[] mx, byte[] zx, byte[] secret)
        {
            return CryptographicOperations.FixedTimeEquals(HashHMAC256(secret, Concat(mx, random)), zx);
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            Array.Copy(first, result, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }
    }
}
