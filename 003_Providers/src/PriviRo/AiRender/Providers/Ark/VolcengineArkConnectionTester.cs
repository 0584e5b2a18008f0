using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using PriviRo.AiRender.Core.Configuration;

namespace PriviRo.AiRender.Providers.Ark;

/// <summary>
/// Verifies a Volcengine Ark key with a cost-free request, then classifies the
/// response without revealing secrets or provider internals.
/// </summary>
public sealed class VolcengineArkConnectionTester : IProviderConnectionTester, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// Without a client, the tester makes and owns one; the timeout defaults to 20 seconds, as in
    /// the model catalogs.
    /// </summary>
    public VolcengineArkConnectionTester(HttpClient? httpClient = null, TimeSpan? timeout = null)
        : this(httpClient ?? new HttpClient(), httpClient is null, timeout ?? TimeSpan.FromSeconds(20))
    {
    }

    private VolcengineArkConnectionTester(
        HttpClient httpClient,
        bool ownsHttpClient,
        TimeSpan timeout)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException("httpClient");
        _ownsHttpClient = ownsHttpClient;
        _timeout = timeout;
    }

    /// <inheritdoc />
    public async Task<ProviderConnectionTestResult> TestAsync(
        ProviderConnectionSettings settings,
        string? apiKey,
        CancellationToken cancellationToken)
    {
        // Checked before the URI and key so a mismatched provider is reported first, whatever else
        // is wrong.
        if (settings.ProviderId != ProviderConnectionDefinition.VolcengineProviderId)
        {
            return InvalidConfiguration("当前供应商与火山方舟连接测试器不匹配。");
        }

        Uri probeEndpoint;
        try
        {
            probeEndpoint = settings.BuildConnectionTestUri();
        }
        catch (UriFormatException)
        {
            return InvalidConfiguration("API Base URL 格式不正确。");
        }

        // Checked after the URI is built, so a malformed base URL is reported ahead of a missing
        // key.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return InvalidConfiguration("请输入火山方舟 API Key 后再检查连接。");
        }

        using HttpRequestMessage request = new(HttpMethod.Get, probeEndpoint);
        // The key goes only into the header; no message returned from this method includes it.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using CancellationTokenSource timeoutSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires on either the caller's token or the timeout, so the catch below
        // can tell them apart by checking only the caller's token.
        timeoutSource.CancelAfter(_timeout);

        try
        {
            using HttpResponseMessage response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token)
                .ConfigureAwait(false);

            return Classify(response.StatusCode);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ProviderConnectionTestResult(
                ProviderConnectionTestOutcome.TimedOut,
                "检测超时，请确认网络或代理可用。");
        }
        catch (HttpRequestException)
        {
            return new ProviderConnectionTestResult(
                ProviderConnectionTestOutcome.NetworkError,
                "无法连接火山方舟服务，请检查网络或代理。");
        }
    }

    /// <summary>
    /// Classifies the probe status. The probe is used only for authentication;
    /// a 200 response is not evidence that a specific Seedream image model is authorized.
    /// </summary>
    private static ProviderConnectionTestResult Classify(HttpStatusCode statusCode)
    {
        int code = (int)statusCode;

        // Any 2xx counts as success, so 204 is treated like 200.
        if (code is >= 200 and <= 299)
        {
            return new ProviderConnectionTestResult(
                ProviderConnectionTestOutcome.CredentialVerified,
                "API Key 鉴权通过，连接正常；未调用生成接口。Seedream 模型权限将在首次真实生成时验证。",
                code);
        }

        if (statusCode == HttpStatusCode.Unauthorized)
        {
            return new ProviderConnectionTestResult(
                ProviderConnectionTestOutcome.InvalidCredential,
                "API Key 无效或已过期，请检查后重试。",
                code);
        }

        if (statusCode == HttpStatusCode.Forbidden)
        {
            return new ProviderConnectionTestResult(
                ProviderConnectionTestOutcome.PermissionDenied,
                "API Key 已被拒绝：请检查账号权限、区域和服务开通状态。",
                code);
        }

        // Compared as an int because 429 has no named HttpStatusCode member in .NET Framework 4.8.
        if (code == 429)
        {
            return new ProviderConnectionTestResult(
                ProviderConnectionTestOutcome.RateLimited,
                "服务返回限流（429），请稍后重试或检查账号配额。",
                code);
        }

        if (statusCode == HttpStatusCode.NotFound)
        {
            return new ProviderConnectionTestResult(
                ProviderConnectionTestOutcome.EndpointNotFound,
                "未找到图片生成端点，请检查 Base URL 和区域。",
                code);
        }

        // Some gateways block this read-only probe after it has reached the provider.
        // A response proves connectivity while still refusing to imply cost-free image auth.
        if (statusCode == HttpStatusCode.MethodNotAllowed)
        {
            return new ProviderConnectionTestResult(
                ProviderConnectionTestOutcome.EndpointReachable,
                "服务端点可达，但不支持官方鉴权探测；未调用生成接口。",
                code);
        }

        // Must stay after the specific checks; all 5xx codes are retryable, while other unmatched
        // codes such as 400 fall through to EndpointReachable.
        if (code >= 500)
        {
            return new ProviderConnectionTestResult(
                ProviderConnectionTestOutcome.ServiceUnavailable,
                $"火山方舟暂时不可用（HTTP {code}），请稍后重试。",
                code);
        }

        return new ProviderConnectionTestResult(
            ProviderConnectionTestOutcome.EndpointReachable,
            $"服务端点已响应（HTTP {code}），但无生成探测无法确认模型权限；未生成图片。",
            code);
    }

    private static ProviderConnectionTestResult InvalidConfiguration(string message)
    {
        return new ProviderConnectionTestResult(
            ProviderConnectionTestOutcome.InvalidConfiguration,
            message);
    }

    /// <summary>
    /// A client passed in from outside is left open here; only a client this instance owns is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }
}
