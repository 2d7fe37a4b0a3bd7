using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Jaldemex {
    /// <summary>
    /// RSA.ImportFromPem for net48, which lacks it: BouncyCastle reads the PEM public key.
    /// </summary>
    internal static class RsaPem {
        internal static void ImportFromPem(this RSA rsa, string pem) {
            using var reader = new StringReader(pem);
            var key = new PemReader(reader).ReadObject() as RsaKeyParameters ?? throw new CryptographicException("A chave PEM não é uma chave pública RSA.");
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
        }
    }
}
