using System;
using System.Numerics;
using System.Security.Cryptography;

#pragma warning disable 1591 // documentation

namespace C1.Util.Licensing
{
    /// <summary>
    /// RSA public key that verifies RSASSA-PKCS1-v1_5 signatures with SHA-256.
    /// </summary>
    internal sealed class RsaPublicKey
    {
        // DER prefix of the DigestInfo for SHA-256 (RFC 8017, 9.2)
        private static readonly byte[] Sha256Prefix = new byte[]
        {
            0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20
        };

        private BigInteger modulus;
        private BigInteger exponent;
        private int length;

        /// <summary>
        /// Imports the modulus and exponent of the key.
        /// </summary>
        public void ImportKey(RSAParameters key)
        {
            // Both values are read as unsigned big-endian, the RSAParameters layout. A missing
            // part imports as zero.
            this.modulus = new BigInteger(key.Modulus ?? new byte[0], true, true);
            this.exponent = new BigInteger(key.Exponent ?? new byte[0], true, true);
            // Key size in whole bytes: 2048 bits gives 256, and 2047 bits also gives 256.
            this.length = (int)((this.modulus.GetBitLength() + 7) / 8);
        }

        /// <summary>
        /// Returns true if the signature is the key's signature of the data.
        /// </summary>
        public bool Verify(byte[] data, byte[] signature)
        {
            // This is the count of 0xff bytes left after the 00 01 start, the 00 separator, the
            // DigestInfo prefix and the 32-byte hash. For 256 bytes that is 256 − 3 − 19 − 32 =
            // 202. Fewer than 8 is rejected, which also covers a zero modulus.
            int padding = this.length - Sha256Prefix.Length - 32 - 3;
            if (this.exponent.IsZero || padding < 8 || signature.Length != this.length)
            {
                return false;
            }

            BigInteger s = new BigInteger(signature, true, true);
            // A value at or above the modulus cannot be a valid signature.
            if (s >= this.modulus)
            {
                return false;
            }
            byte[] em = new byte[this.length];
            byte[] m = BigInteger.ModPow(s, this.exponent, this.modulus).ToByteArray(true, true);
            // ToByteArray drops leading zero bytes, so the result is right-aligned into a buffer
            // of key length.
            Buffer.BlockCopy(m, 0, em, em.Length - m.Length, m.Length);

            byte[] expected = new byte[this.length];
            // expected[0] and the separator byte before the prefix stay zero from allocation.
            expected[1] = 0x01;
            for (int i = 0; i < padding; i++)
            {
                expected[2 + i] = 0xff;
            }
            Buffer.BlockCopy(Sha256Prefix, 0, expected, 3 + padding, Sha256Prefix.Length);
            byte[] hash = SHA256.HashData(data);
            Buffer.BlockCopy(hash, 0, expected, expected.Length - hash.Length, hash.Length);

            // Every byte is compared, wherever the first mismatch lies.
            return CryptographicOperations.FixedTimeEquals(em, expected);
        }
    }
}

#pragma warning restore 1591 // documentation
