namespace PriviRo.AiRender.Core.Configuration;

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
    public bool IsError => Outcome > ProviderConnectionTestOutcome.EndpointReachable;

    /// <summary>True when the credentials were verified by the provider.</summary>
    public bool IsCredentialVerified => Outcome == ProviderConnectionTestOutcome.CredentialVerified;
}
