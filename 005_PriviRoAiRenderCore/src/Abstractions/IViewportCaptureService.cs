/*
 * Defines capture of a viewport into a package from a request, and deletion of cache entries older
 * than a UTC cutoff, which returns an integer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PriviRo.AiRender.Core.Capture;

namespace PriviRo.AiRender.Core.Abstractions;

public interface IViewportCaptureService
{
    Task<ViewportCapturePackage> CaptureAsync(CaptureRequest request, CancellationToken cancellationToken);
    Task<int> DeleteCacheOlderThanAsync(DateTimeOffset cutoffUtc, CancellationToken cancellationToken);
}
