/*
 * Mirrors the image provider for video requests and shares its status and cancel operations.
 */
namespace PriviRo.AiRender.Core.Generation;

using System.Threading;
using System.Threading.Tasks;

public interface IVideoGenerationProvider : IProviderJobOperations
{
    string ProviderId { get; }
    Task<ProviderSubmission> SubmitAsync(VideoGenerationRequest request, CancellationToken cancellationToken);
}
