using System.Collections.Generic;

namespace PriviRo.AiRender.Core.Configuration;

/// <summary>
/// One image-generation-capable model row.
/// </summary>
public sealed class ProviderImageModel
{
    /// <summary>Raw model identifier, snapshot-safe identity when persisted.</summary>
    public string ModelId { get; init; } = string.Empty;

    /// <summary>
    /// Capability display label for Settings UI. Includes dated promotion hints when warranted; no emojis on Rhino chrome.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;
}

/// <summary>
/// Outcome returned by <see cref="IProviderImageModelCatalog"/> discovery or validation.
/// </summary>
public sealed class ProviderImageModelCatalogResult
{
    /// <summary>True when the service accepted the credentials.</summary>
    public bool IsSuccess { get; init; }

    /// <summary>True when the failure indicates the supplied credential was rejected.</summary>
    public bool IsAuthenticationFailure { get; init; }

    /// <summary>User-visible sanitized sentence(s); never includes bind stacks or key material.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Image-capable models in deterministic display order; empty on failure.</summary>
    public IReadOnlyList<ProviderImageModel> Models { get; init; } = System.Array.Empty<ProviderImageModel>();

    /// <summary>Short name of the service that produced the list, e.g. "Ark".</summary>
    public string Provider { get; init; } = string.Empty;
}
