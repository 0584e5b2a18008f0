/*
 * Ten task states: every ProviderJobState name plus Preparing, Uploading, Downloading and
 * CancelRequested.
 */
namespace PriviRo.AiRender.Core.Generation;

public enum GenerationTaskState
{
    Preparing,
    Uploading,
    Queued,
    Generating,
    Downloading,
    Completed,
    Failed,
    CancelRequested,
    Cancelled,
    TimedOut
}
