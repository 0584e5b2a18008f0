/*
 * Tests provider connection settings with an optional, nullable API key and returns an outcome
 * asynchronously.
 */
namespace PriviRo.AiRender.Core.Configuration;

using System.Threading;
using System.Threading.Tasks;

public interface IProviderConnectionTester
{
    Task<ProviderConnectionTestResult> TestAsync(ProviderConnectionSettings settings, string? apiKey, CancellationToken cancellationToken);
}
