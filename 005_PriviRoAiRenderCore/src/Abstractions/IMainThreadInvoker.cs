using System;
using System.Threading;
using System.Threading.Tasks;

namespace PriviRo.AiRender.Core.Abstractions;

/// <summary>
/// Executes a function on the host application's UI thread.
/// </summary>
public interface IMainThreadInvoker
{
    /// <summary>
    /// Runs the function on the host's UI thread and returns its result.
    /// </summary>
    Task<T> InvokeAsync<T>(Func<T> function, CancellationToken cancellationToken);
}
