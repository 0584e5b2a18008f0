namespace PriviRo.AiRender.Core.Configuration;

/// <summary>
/// Outcome of designer-triggered provider credential testing <see cref="IAiProviderConnectionTester"/>.
/// </summary>
public enum ProviderConnectionTestOutcome
{
    /// <summary>Credentials authenticated; capability roster validation was advisory only.</summary>
    CredentialsVerified = 0,

    /// <summary>The provider rejected the supplied credentials.</summary>
    AuthenticationFailed = 1,

    /// <summary>Transient HTTP response, timeout, or transport issue; retry later.</summary>
    TransientFailure = 2,

    /// <summary>Resolver input, URI construction, or unsupported credential mode.</summary>
    ConfigurationInvalid = 3,
}

/// <summary>
/// Immutable tester outcome suitable for UI rendering (sanitized strings only).
/// </summary>
public sealed class ProviderConnectionTestResult
{
    /// <summary>
    /// Plain holder: message and status are stored as given with no null or range check, so
    /// sanitizing the message falls to whoever builds the result.
    /// </summary>
    public ProviderConnectionTestResult(
        ProviderConnectionTestOutcome outcome,
        string message,
        int? httpStatusCode = null)
    {
        Outcome = outcome;
        Message = message;
        // Null when no HTTP response was seen, such as on a timeout or a configuration error; any
        // received status, even a success code, is kept as is.
        HttpStatusCode = httpStatusCode;
    }

    /// <summary>Triage bucket for Settings UI muted labels.</summary>
    public ProviderConnectionTestOutcome Outcome { get; }

    /// <summary>Human-readable sanitized sentence(s); never embeds API keys, URIs, bodies, or bind stacks.</summary>
    public string Message { get; }

    /// <summary>HTTP status when the tester observed an HTTP response, else null.</summary>
    public int? HttpStatusCode { get; }

    /// <summary>When true, callers should not persist success metadata flags.</summary>
    public bool IsError => Outcome != ProviderConnectionTestOutcome.CredentialsVerified;

    /// <summary>True when the credentials were verified by the provider.</summary>
    public bool IsCredentialVerified => Outcome == ProviderConnectionTestOutcome.CredentialsVerified;
}
