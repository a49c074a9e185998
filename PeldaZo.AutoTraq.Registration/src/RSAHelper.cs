using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace OpenSSL
{
    /// <summary>
    /// Reads an RSA key from a PEM file (OpenSSL format) into the framework's RSA provider.
    /// </summary>
    internal static class RSAHelper
    {
        /// <summary>
        /// Reads the RSA public key ("BEGIN PUBLIC KEY" or "BEGIN RSA PUBLIC KEY") held in the PEM file at path;
        /// passwordFinder supplies the pass-phrase of an encrypted PEM and may be null.
        /// </summary>
        public static RSACryptoServiceProvider ReadFromFile(string path, IPasswordFinder passwordFinder)
        {
            RsaKeyParameters key;
            using (StreamReader reader = File.OpenText(path))
            {
                key = (RsaKeyParameters) new PemReader(reader, passwordFinder).ReadObject();
            }

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
            return rsa;
        }
    }
}
