/*
 * Checks a Base64 RSA signature over the UTF-8 bytes of a string against a public key held in the
 * class, hashing with SHA-1 and logging the result.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using System.Reflection;
using log4net;

namespace Pelbeza.Security
{
    public class BasicSecurity
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Only modulus and exponent are present, so this key can verify signatures but not create
        /// them.
        /// </summary>
        private static String bakery_publickey = "<RSAKeyValue><Modulus>vEDOV/vzl1agHa5MU7vK/0vStQ2WJ5hesQi6LB6lOZE5OzbKlrPkjLd/mibKg3J+ZVOB2U29tXoWobQRjWTX8ODyMNlr9jVe3g+s1t3GGAwWQkqmI5xgmCkGamQ4pNEvsAg4EPiEVDrfu2ZQpvdT213y37yyEsAKFDeoZQa3MX0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Verify a signature for a peice of data using the public key in the code
        /// </summary>
        public static Boolean Verify(String toVerify, String signature)
        {
            log.Info("Attempting to verify signature");            

            //Setup the decryptor
            CspParameters cp = new CspParameters();
            // Keeps the provider's key container in the machine store rather than the user
            // profile.
            cp.Flags = CspProviderFlags.UseMachineKeyStore;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);
            rsa.FromXmlString(bakery_publickey);


            //Comvert the inputs to byte arrays
            var dataBytes = Encoding.UTF8.GetBytes(toVerify);
            // Invalid Base64 throws FormatException here instead of returning false.
            var signatureBytes = Convert.FromBase64String(signature);                        
            // VerifyData hashes the bytes itself, so the signer must have signed the same UTF-8
            // text.
            var verified = rsa.VerifyData(dataBytes, "SHA1", signatureBytes);

            if (verified)
            {
                log.Info("Signature verified");
                return true;
            }
            else
            {
                log.Warn("Signature is INVALID!");
                return false;
            }
        }
        
    }
}
