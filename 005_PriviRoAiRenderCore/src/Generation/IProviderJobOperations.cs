/*
 * Status polling and cancellation shared by image and video providers, each addressing a job by
 * its remote id string.
 */
namespace PriviRo.AiRender.Core.Generation;

using System.Threading;
using System.Threading.Tasks;

public interface IProviderJobOperations
{
    Task<ProviderJobSnapshot> GetStatusAsync(string remoteJobId, CancellationToken cancellationToken);
    Task CancelAsync(string remoteJobId, CancellationToken cancellationToken);
}
