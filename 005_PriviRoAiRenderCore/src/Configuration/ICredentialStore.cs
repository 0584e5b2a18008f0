/*
 * Reads, writes and deletes secret strings by reference id; a read may return null.
 */
namespace PriviRo.AiRender.Core.Configuration;

public interface ICredentialStore
{
    string? ReadSecret(string credentialReferenceId);
    void WriteSecret(string credentialReferenceId, string secret);
    void DeleteSecret(string credentialReferenceId);
}
