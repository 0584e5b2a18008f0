/*
 * Lists the available image models as a single catalog result.
 */
namespace PriviRo.AiRender.Core.Configuration;

using System.Threading;
using System.Threading.Tasks;

public interface IProviderImageModelCatalog
{
    Task<ProviderImageModelCatalogResult> ListAsync(CancellationToken cancellationToken);
}
