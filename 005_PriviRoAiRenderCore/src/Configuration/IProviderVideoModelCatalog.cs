/*
 * Lists video models, returning the same result type as the image model catalog.
 */
namespace PriviRo.AiRender.Core.Configuration;

using System.Threading;
using System.Threading.Tasks;

public interface IProviderVideoModelCatalog
{
    Task<ProviderImageModelCatalogResult> ListAsync(CancellationToken cancellationToken);
}
