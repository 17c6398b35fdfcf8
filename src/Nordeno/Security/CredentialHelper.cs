using System.IO;
using System.Net;
using Microsoft.AspNetCore.DataProtection;

namespace Nordeno.Security
{
    /// <summary>
    /// Encrypts credentials for the server to store; only this machine's key ring decrypts them.
    /// </summary>
    public static class CredentialHelper
    {
        private static readonly IDataProtector _protector =
            DataProtectionProvider.Create("Nordeno.BuildProcessor").CreateProtector("Nordeno.Security.CredentialHelper");

        /////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Encrypts the user name, password and domain of <paramref name="credential"/>.
        /// </summary>
        public static byte[] EncryptCredential(NetworkCredential credential)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(credential.UserName);
                writer.Write(credential.Password);
                writer.Write(credential.Domain);
            }
            return _protector.Protect(stream.ToArray());
        }

        /////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The credential that <see cref="EncryptCredential"/> encrypted.
        /// </summary>
        public static NetworkCredential DecryptCredential(byte[] encryptedCredential)
        {
            using (var reader = new BinaryReader(new MemoryStream(_protector.Unprotect(encryptedCredential))))
                return new NetworkCredential(reader.ReadString(), reader.ReadString(), reader.ReadString());
        }

        /////////////////////////////////////////////////////////////////////////////////////
    }
}
