/*
 * Loads and saves the whole AiRenderSettings object asynchronously, with each call cancellable.
 */
namespace PriviRo.AiRender.Core.Configuration;

using System.Threading;
using System.Threading.Tasks;

public interface IAiRenderSettingsStore
{
    Task<AiRenderSettings> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(AiRenderSettings settings, CancellationToken cancellationToken);
}
