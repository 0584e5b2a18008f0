using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PriviRo.AiRender.Core.Configuration;

namespace PriviRo
{
    /// <summary>
    /// Keeps each secret in its own file, encrypted for the current user with the system's data
    /// protection; the reference id is the file name and the extra entropy, and is never the secret.
    /// </summary>
    public sealed class ProtectedCredentialStore : ICredentialStore
    {
        private readonly string _folder;

        public ProtectedCredentialStore(string folder)
        {
            _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        }

        public string? ReadSecret(string credentialReferenceId)
        {
            string path = PathOf(credentialReferenceId);
            if (!File.Exists(path)) return null;
            byte[] secret = ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes(credentialReferenceId), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(secret);
        }

        public void WriteSecret(string credentialReferenceId, string secret)
        {
            Directory.CreateDirectory(_folder);
            byte[] protectedSecret = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(credentialReferenceId), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(PathOf(credentialReferenceId), protectedSecret);
        }

        public void DeleteSecret(string credentialReferenceId)
        {
            File.Delete(PathOf(credentialReferenceId));
        }

        private string PathOf(string credentialReferenceId) =>
            Path.Combine(_folder, Uri.EscapeDataString(credentialReferenceId) + ".key");
    }
}
