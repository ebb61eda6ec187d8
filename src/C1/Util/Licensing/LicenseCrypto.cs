using System;
using System.Security.Cryptography;
using System.Text;

#pragma warning disable 1591

namespace C1.Util.Licensing
{
    internal static class LicenseCrypto
    {
        private static RSAParameters PublicKey
        {
            get
            {
                return new RSAParameters()
                {
                    Modulus = DecodeBase64(""),
                    Exponent = DecodeBase64("AQAB")
                };
            }
        }

        public static bool VerifySignature(string data, string signature)
        {
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(LicenseCrypto.PublicKey);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(data), DecodeBase64(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                var csp = new RsaPublicKey(); 
                csp.ImportKey(PublicKey);
                return csp.Verify(Encoding.UTF8.GetBytes(data), DecodeBase64(signature));
            }
        }

        public static string EncodeBase64(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=');
        }

        public static byte[] DecodeBase64(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new byte[0];
            }
            if (text.Length % 4 != 0)
            {
                int padding = 4 - text.Length % 4;
                text += new string('=', padding);
            }
            return Convert.FromBase64String(text);
        }
    }
}

#pragma warning restore 1591
