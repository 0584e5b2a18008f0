/*
 * Fetches the model list from a Volcengine Ark endpoint and turns it into a provider model
 * catalog, with one class for image models and one for video models. Each call sends a single GET
 * with a bearer key read at call time, under a linked token that also cancels after a timeout. A
 * non-success status, a cancellation and a JSON parse error each become a failure result instead
 * of an exception. A successful body has its top-level "data" array filtered by a model-family
 * substring in the id, with duplicate ids removed. The video class reuses the image class's
 * 401/403 check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriviRo.AiRender.Core.Configuration;

namespace PriviRo.AiRender.Providers.Ark
{
    /// <summary>
    /// Image catalog that keeps only ids containing "seedream" or "seededit", lowercased,
    /// de-duplicated and sorted.
    /// </summary>
    public sealed class VolcengineArkModelCatalog : IProviderImageModelCatalog
    {
        private readonly HttpClient _httpClient;
        private readonly Uri _baseUri;
        private readonly Func<string?> _apiKeyProvider;
        private readonly TimeSpan _timeout;

        public VolcengineArkModelCatalog(
            HttpClient httpClient,
            Uri baseUri,
            Func<string?> apiKeyProvider,
            TimeSpan? timeout = null)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            _apiKeyProvider = apiKeyProvider ?? throw new ArgumentNullException(nameof(apiKeyProvider));
            // Without an explicit timeout each listing call is cut off after 20 seconds.
            _timeout = timeout ?? TimeSpan.FromSeconds(20);
        }

        public async Task<ProviderImageModelCatalogResult> ListAsync(CancellationToken cancellationToken)
        {
            HttpRequestMessage request;
            // The linked source ends the request on either the caller's token or the timeout, and
            // both cases reach the same OperationCanceledException handler and timeout message.
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                linkedCts.CancelAfter(_timeout);
                try
                {
                    request = new HttpRequestMessage(HttpMethod.Get, _baseUri);
                    // The key is read on every call, so a changed key applies to the next listing.
                    // A null key is sent as an empty bearer value rather than leaving the header
                    // out.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKeyProvider() ?? string.Empty);
                    using (request)
                    using (var response = await _httpClient.SendAsync(request, linkedCts.Token).ConfigureAwait(false))
                    {
                        // The body is read before the status check so that a failure message can
                        // include the service's own error text.
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                        {
                            // A 401 or 403 marks the failure as a credential problem; other error
                            // codes leave that flag false.
                            return Failure("火山引擎模型列表获取失败: " + ProviderResponseParser.ExtractMessage(body, "模型列表请求失败"), IsCredentialRejected(response.StatusCode));
                        }

                        // A null result, which Json.NET gives for an empty body, skips parsing and
                        // yields a successful result with zero models.
                        var data = JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { Culture = System.Globalization.CultureInfo.InvariantCulture });
                        var parsed = new List<ProviderImageModel>();
                        if (data != null)
                        {
                            // The JSONPath yields each element of the top-level "data" array; if
                            // that property is missing, nothing is yielded.
                            foreach (var item in data.SelectTokens("data[*]"))
                            {
                                var id = item["id"]?.Value<string>()?.Trim();
                                if (string.IsNullOrWhiteSpace(id))
                                {
                                    continue;
                                }

                                // For example, an id of " Doubao-Seedream-X " becomes
                                // "doubao-seedream-X" lowercased; because of that lowercasing, the
                                // ordinal substring checks below match regardless of the original
                                // case.
                                var modelId = id!.ToLowerInvariant();
                                if (modelId.IndexOf("seedream", StringComparison.Ordinal) < 0 &&
                                    modelId.IndexOf("seededit", StringComparison.Ordinal) < 0)
                                {
                                    continue;
                                }

                                parsed.Add(new ProviderImageModel { ModelId = modelId, DisplayName = modelId });
                            }
                        }

                        // With ids already lowercased, grouping merges only repeated ids and keeps
                        // the first of each, then sorts them, so "seededit-b", "seedream-a",
                        // "seededit-b" becomes "seededit-b", "seedream-a".
                        var models = parsed
                            .GroupBy(model => model.ModelId, StringComparer.OrdinalIgnoreCase)
                            .Select(group => group.First())
                            .OrderBy(model => model.ModelId, StringComparer.OrdinalIgnoreCase)
                            .ToArray();

                        return new ProviderImageModelCatalogResult { IsSuccess = true, Models = models, Provider = "Ark", Message = $"{models.Length} 个 Seedream 模型" };
                    }
                }
                catch (OperationCanceledException)
                {
                    return Failure("火山引擎模型列表获取超时");
                }
                catch (JsonException)
                {
                    // A success status with a body that is not a JSON object is a failed listing too.
                    return Failure("火山引擎模型列表获取失败: 响应无法解析");
                }
            }
        }

        /// <summary>
        /// Sets only the message and the credential flag, leaving the success flag and model list
        /// unset.
        /// </summary>
        private static ProviderImageModelCatalogResult Failure(string message, bool isAuthenticationFailure = false) =>
            new ProviderImageModelCatalogResult { Message = message, IsAuthenticationFailure = isAuthenticationFailure };

        /// <summary>
        /// 401 and 403 both mean the service refused the key.
        /// </summary>
        internal static bool IsCredentialRejected(HttpStatusCode statusCode) =>
            statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden;
    }

    /// <summary>
    /// Video catalog that keeps ids containing "seedance" in any case, and still reports them as
    /// ProviderImageModel entries in the shared result type.
    /// </summary>
    public sealed class VolcengineArkVideoModelCatalog : IProviderVideoModelCatalog
    {
        private readonly HttpClient _httpClient;
        private readonly Uri _baseUri;
        private readonly Func<string?> _apiKeyProvider;
        /// <summary>
        /// Unlike the image catalog, this timeout is fixed at 20 seconds and cannot be set through
        /// the constructor.
        /// </summary>
        private readonly TimeSpan _timeout = TimeSpan.FromSeconds(20);

        public VolcengineArkVideoModelCatalog(HttpClient httpClient, Uri baseUri, Func<string?> apiKeyProvider)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            _apiKeyProvider = apiKeyProvider ?? throw new ArgumentNullException(nameof(apiKeyProvider));
        }

        public async Task<ProviderImageModelCatalogResult> ListAsync(CancellationToken cancellationToken)
        {
            HttpRequestMessage request;
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                linkedCts.CancelAfter(_timeout);
                try
                {
                    request = new HttpRequestMessage(HttpMethod.Get, _baseUri);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKeyProvider() ?? string.Empty);
                    using (request)
                    using (var response = await _httpClient.SendAsync(request, linkedCts.Token).ConfigureAwait(false))
                    {
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                            return Failure("火山引擎视频模型列表获取失败", VolcengineArkModelCatalog.IsCredentialRejected(response.StatusCode));

                        // No serializer settings are passed here, unlike the invariant-culture
                        // settings in the image catalog.
                        var data = JsonConvert.DeserializeObject<JObject>(body);
                        // Unlike the image catalog, ids keep their original case, order follows
                        // the response, and no sorting is applied; an empty body yields an empty
                        // array instead of null.
                        var models = (data?.SelectTokens("data[*]")
                            .Select(item => item?["id"]?.Value<string>()?.Trim())
                            .Where(id => !string.IsNullOrWhiteSpace(id) &&
                                         id!.IndexOf("seedance", StringComparison.OrdinalIgnoreCase) >= 0)
                            .Select(id => id!)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Select(id => new ProviderImageModel { ModelId = id, DisplayName = id })
                            .ToArray())
                            ?? Array.Empty<ProviderImageModel>();
                        // The count in the message is taken after filtering and de-duplication.
                        return new ProviderImageModelCatalogResult { IsSuccess = true, Models = models, Provider = "Ark", Message = $"{models.Length} 个 Seedance 模型" };
                    }
                }
                catch (OperationCanceledException)
                {
                    // Reached both when the 20 seconds run out and when the caller's token is
                    // cancelled.
                    return Failure("火山引擎视频模型列表获取超时");
                }
                catch (JsonException)
                {
                    // A body that is not a JSON object is reported with the same message as a
                    // non-success status, without the credential flag.
                    return Failure("火山引擎视频模型列表获取失败");
                }
            }
        }

        private static ProviderImageModelCatalogResult Failure(string message, bool isAuthenticationFailure = false) =>
            new ProviderImageModelCatalogResult { Message = message, IsAuthenticationFailure = isAuthenticationFailure };
    }
}
