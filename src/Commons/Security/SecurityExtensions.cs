using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Signature and hash helpers.
    /// </summary>
    public static class SecurityExtensions
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (SecurityExtensions));

        /// <summary>
        /// True when the file carries an Authenticode certificate whose public key has the given
        /// SHA-512 (Base64). Any failure, such as an unsigned file, gives false.
        /// </summary>
        public static bool VerifyFileSignature(this FileInfo file, string publicKeyHash)
        {
            try
            {
                var certificate = X509Certificate.CreateFromSignedFile(file.FullName);
                return certificate.GetPublicKey().HashWithSha512() == publicKeyHash;
            }
            catch (Exception ex)
            {
                LOG.Warn("Signature check failed for " + file.FullName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Base64 of the SHA-512 of the bytes.
        /// </summary>
        public static string HashWithSha512(this byte[] data)
        {
            using (var sha512 = SHA512.Create())
            {
                return Convert.ToBase64String(sha512.ComputeHash(data));
            }
        }
    }
}
