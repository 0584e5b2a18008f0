/*
 * Holds the data passed between generation code and a provider: the outcome of submitting a
 * request, a snapshot of a remote job's state, and the verdict of validating an image request.
 * Each object gets all its values from its constructor, and only the validation result checks an
 * argument.
 */
namespace PriviRo.AiRender.Core.Generation;

using System;
using System.Collections.Generic;

/// <summary>
/// Describes the immediate outcome of submitting one provider request.
/// </summary>
public sealed class ProviderSubmission
{
    public string RemoteJobId { get; init; }
    public bool IsCompletedSynchronously { get; init; }
    public IReadOnlyList<ProviderResult> Results { get; init; }

    /// <summary>
    /// No argument is checked, so a null job id or result list is stored unchanged.
    /// </summary>
    public ProviderSubmission(
        string remoteJobId, bool isCompletedSynchronously, IReadOnlyList<ProviderResult> results)
    {
        RemoteJobId = remoteJobId;
        IsCompletedSynchronously = isCompletedSynchronously;
        Results = results;
    }
}

/// <summary>
/// Describes the state captured for one provider-side job.
/// </summary>
public sealed class ProviderJobSnapshot
{
    public string RemoteJobId { get; init; }
    public ProviderJobState State { get; init; }
    /// <summary>
    /// No range is enforced, so any value, including null, is stored as given.
    /// </summary>
    public double? Progress01 { get; init; }
    public TimeSpan? SuggestedPollDelay { get; init; }
    public IReadOnlyList<ProviderResult> Results { get; init; }
    public string FailureCode { get; init; }
    public string FailureMessage { get; init; }

    public ProviderJobSnapshot(
        string remoteJobId, ProviderJobState state, double? progress01,
        TimeSpan? suggestedPollDelay, IReadOnlyList<ProviderResult> results,
        string failureCode, string failureMessage)
    {
        RemoteJobId = remoteJobId;
        State = state;
        Progress01 = progress01;
        SuggestedPollDelay = suggestedPollDelay;
        Results = results;
        FailureCode = failureCode;
        FailureMessage = failureMessage;
    }
}

/// <summary>
/// Describes the inspectable result of validating a client-side image request.
/// </summary>
public sealed class ImageValidationResult
{
    public bool IsValid { get; }
    public string Message { get; }

    public ImageValidationResult(bool isValid, string message)
    {
        IsValid = isValid;
        // A null message throws, so callers with nothing to report pass string.Empty, as Success
        // does.
        Message = message ?? throw new ArgumentNullException(nameof(message));
    }

    /// <summary>
    /// One shared instance is created once and reused on every access.
    /// </summary>
    public static ImageValidationResult Success { get; } =
        new ImageValidationResult(true, string.Empty);
}
