/*
 * Six remote job states, each also named in GenerationTaskState.
 */
namespace PriviRo.AiRender.Core.Generation;

public enum ProviderJobState
{
    Queued,
    Generating,
    Completed,
    Failed,
    Cancelled,
    TimedOut
}
