using System;
using System.Security.Cryptography;
using System.Text;
using C1.Util.Licensing;
using Xunit;

namespace C1.Excel.Tests
{
    /// <summary>Tests that reset the licence validator; they run alone, never beside tests that create workbooks.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class LicenseCollection
    {
        public const string Name = "License";
    }

    [Collection(LicenseCollection.Name)]
    public class LicenseTests
    {
        [Fact]
        public void NewBookWithoutKeyIsRefused()
        {
            // Reset leaves no valid licence, so creating a book must throw with the first
            // validator message.
            TestLicense.Reset();
            try
            {
                var error = Assert.Throws<UnauthorizedAccessException>(() => new C1XLBook());
                Assert.Equal(LicenseValidator.messages[0], error.Message);
            }
            finally
            {
                // Runs even when an assertion fails, or every later test that creates a workbook
                // would be refused.
                TestLicense.Pass();
            }
        }

        [Fact]
        public void RsaPublicKeyVerifiesPkcs1Sha256()
        {
            byte[] data = Encoding.UTF8.GetBytes("product,licensee,machine");
            using (var rsa = RSA.Create())
            {
                byte[] signature = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var key = new RsaPublicKey();
                key.ImportKey(rsa.ExportParameters(false));

                Assert.True(key.Verify(data, signature));
                // One flipped bit in the signed data must make the same signature fail.
                data[0] ^= 1;
                Assert.False(key.Verify(data, signature));
            }
        }
    }
}
