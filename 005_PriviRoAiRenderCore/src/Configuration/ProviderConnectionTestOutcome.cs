/*
 * Eleven results a connection test can report, from verified credentials through timeouts, network
 * and configuration errors.
 */
namespace PriviRo.AiRender.Core.Configuration;

public enum ProviderConnectionTestOutcome
{
    CredentialVerified,
    EndpointAccepted,
    EndpointReachable,
    InvalidCredential,
    PermissionDenied,
    RateLimited,
    EndpointNotFound,
    ServiceUnavailable,
    TimedOut,
    NetworkError,
    InvalidConfiguration
}
