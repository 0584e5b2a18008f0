/*
 * Submits image requests under a provider id; status and cancel come from IProviderJobOperations.
 */
namespace PriviRo.AiRender.Core.Generation;

using System.Threading;
using System.Threading.Tasks;

public interface IImageGenerationProvider : IProviderJobOperations
{
    string ProviderId { get; }
    Task<ProviderSubmission> SubmitAsync(ImageGenerationRequest request, CancellationToken cancellationToken);
}
