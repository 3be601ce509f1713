using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace VciNet
{
    /// <summary>
    /// The RSA public-key operation used to check a cable's signature: a public key given as
    /// &lt;RSAKeyValue&gt; XML, and the raw operation data^Exponent mod Modulus.
    /// </summary>
    public class RSAEncryption
    {
        private RSAParameters _publicKey;

        public void LoadPublicFromString(string xmlKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xmlKey);
                _publicKey = rsa.ExportParameters(false);
            }
        }

        /// <summary>
        /// The result is big-endian and as long as the modulus, with leading zeros kept.
        /// </summary>
        public byte[] PublicDecryption(byte[] data)
        {
            var result = BigInteger.ModPow(Unsigned(data), Unsigned(_publicKey.Exponent), Unsigned(_publicKey.Modulus))
                .ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();
            var block = new byte[_publicKey.Modulus.Length];
            result.CopyTo(block, block.Length - result.Length);
            return block;
        }

        // A big-endian unsigned number, as BigInteger takes little-endian two's complement.
        private static BigInteger Unsigned(byte[] bigEndian)
        {
            return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
        }
    }
}
