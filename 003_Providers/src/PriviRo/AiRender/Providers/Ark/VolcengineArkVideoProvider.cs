/*
 * Drives Volcengine Ark Seedance video tasks over HTTP. SubmitAsync posts a task and returns only
 * its id, GetStatusAsync reads the task and turns its status into a ProviderJobSnapshot, and
 * CancelAsync deletes it. All three go through SendAsync, which builds the task URL, adds the
 * bearer key and applies a per-request timeout. SendAsync also turns error statuses and unreadable
 * bodies into VolcengineArkImageProvider failures. Results appear only with a succeeded status, as
 * a video address.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriviRo.AiRender.Core.Generation;

namespace PriviRo.AiRender.Providers.Ark
{
    /// <summary>
    /// Volcengine Ark Seedance video provider: submits a generation task, polls its status and
    /// cancels it. Errors are mapped as the image provider maps them.
    /// </summary>
    public sealed class VolcengineArkVideoProvider : IVideoGenerationProvider
    {
        private readonly HttpClient _httpClient;
        private readonly Uri _baseUri;
        private readonly Func<string> _apiKeyProvider;
        private readonly TimeSpan _requestTimeout;

        public VolcengineArkVideoProvider(HttpClient httpClient, Uri baseUri, Func<string> apiKeyProvider, TimeSpan? requestTimeout = null)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException("httpClient");
            // The base URI checks are shared with the image provider, so both accept the same
            // addresses.
            _baseUri = VolcengineArkImageProvider.ValidateBaseUri(baseUri);
            // The key is requested on every call, so a changed key applies to the next request.
            _apiKeyProvider = apiKeyProvider ?? throw new ArgumentNullException("apiKeyProvider");
            // Each call only submits, reads or cancels a task; the video itself is made remotely
            // and polled, so two minutes cover the first-frame upload.
            _requestTimeout = requestTimeout ?? TimeSpan.FromMinutes(2.0);
        }

        public string ProviderId
        {
            get { return ProviderConnectionDefinition.VolcengineProviderId; }
        }

        public async Task<ProviderSubmission> SubmitAsync(VideoGenerationRequest request, CancellationToken cancellationToken)
        {
            // Content order: the prompt, the first frame, then the optional reference video that
            // the service fetches itself.
            var content = new JArray();
            content.Add(new JObject { ["type"] = "text", ["text"] = request.Prompt.Trim() });
            // The first frame goes into the body as the string ReadInputAsDataUriAsync returns,
            // while the reference video is sent only as an address.
            string firstFrame = await VolcengineArkImageProvider.ReadInputAsDataUriAsync(request.FirstFrameImagePath, cancellationToken).ConfigureAwait(false);
            content.Add(new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = firstFrame }, ["role"] = "first_frame" });
            if (!string.IsNullOrWhiteSpace(request.ReferenceVideoUrl))
            {
                content.Add(new JObject { ["type"] = "video_url", ["video_url"] = new JObject { ["url"] = request.ReferenceVideoUrl }, ["role"] = "reference_video" });
            }

            JObject payload = new JObject();
            payload["model"] = request.ModelId;
            payload["content"] = content;
            // Ratio, resolution, duration and audio are sent as given, with no checks here.
            payload["ratio"] = request.AspectRatio;
            payload["resolution"] = request.Resolution;
            payload["duration"] = request.DurationSeconds;
            payload["generate_audio"] = request.GenerateAudio;
            // client_request_id is left out when it is empty.
            if (!string.IsNullOrWhiteSpace(request.ClientRequestId)) payload["client_request_id"] = request.ClientRequestId;

            JObject task = await SendAsync(HttpMethod.Post, string.Empty, payload.ToString(Formatting.None), cancellationToken).ConfigureAwait(false);
            // An answer without an id counts as invalid, since later status and cancel calls need
            // it. An empty body also ends here, because SendAsync turns it into an empty object.
            string taskId = task.Value<string>("id");
            if (string.IsNullOrWhiteSpace(taskId))
            {
                throw VolcengineArkImageProvider.Failure("InvalidResponse", "火山方舟没有返回 Seedance 任务编号。", true);
            }
            // The task runs remotely; results come only from GetStatusAsync.
            return new ProviderSubmission(taskId, false, Array.Empty<ProviderResult>());
        }

        public async Task<ProviderJobSnapshot> GetStatusAsync(string remoteJobId, CancellationToken cancellationToken)
        {
            // EscapeDataString keeps an id containing / or ? inside one path segment.
            JObject task = await SendAsync(HttpMethod.Get, "/" + Uri.EscapeDataString(remoteJobId), null, cancellationToken).ConfigureAwait(false);
            string status = task.Value<string>("status") ?? string.Empty;
            // Status matching ignores case. A missing status becomes empty and, like any unknown
            // value, throws InvalidResponse.
            switch (status.ToLowerInvariant())
            {
                case "queued":
                    return Snapshot(remoteJobId, ProviderJobState.Queued);
                case "running":
                    return Snapshot(remoteJobId, ProviderJobState.Generating);
                case "cancelled":
                    return Snapshot(remoteJobId, ProviderJobState.Cancelled);
                case "failed":
                    // The service's own error code and message are passed on when present;
                    // otherwise, generic ones are used.
                    return new ProviderJobSnapshot(remoteJobId, ProviderJobState.Failed, null, null, Array.Empty<ProviderResult>(),
                        task["error"]?["code"]?.Value<string>() ?? "ProviderFailed",
                        task["error"]?["message"]?.Value<string>() ?? "Seedance 视频任务失败。");
                case "succeeded":
                    // As with images, only an absolute HTTPS address without credentials is kept;
                    // a success without one has no results.
                    var results = new List<ProviderResult>();
                    Uri uri;
                    if (Uri.TryCreate(task["content"]?["video_url"]?.Value<string>(), UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo))
                    {
                        results.Add(new ProviderResult { ResultId = remoteJobId, SourceUri = uri });
                    }
                    // Progress is 1.0 on success, even when no usable address was found and the
                    // results list is empty.
                    return new ProviderJobSnapshot(remoteJobId, ProviderJobState.Completed, 1.0, null, results, null, null);
                default:
                    throw VolcengineArkImageProvider.Failure("InvalidResponse", "火山方舟返回了无法识别的 Seedance 任务状态。", true);
            }
        }

        public Task CancelAsync(string remoteJobId, CancellationToken cancellationToken)
        {
            // The JObject from SendAsync is discarded; the returned task only completes or throws.
            return SendAsync(HttpMethod.Delete, "/" + Uri.EscapeDataString(remoteJobId), null, cancellationToken);
        }

        private static ProviderJobSnapshot Snapshot(string remoteJobId, ProviderJobState state)
        {
            return new ProviderJobSnapshot(remoteJobId, state, null, null, Array.Empty<ProviderResult>(), null, null);
        }

        private async Task<JObject> SendAsync(HttpMethod method, string taskPath, string body, CancellationToken cancellationToken)
        {
            // The trailing slash is trimmed so that the paths join with a single slash: a base
            // ending in /v3/ gives .../v3/contents/generations/tasks/<id>.
            using (var message = new HttpRequestMessage(method, new Uri(_baseUri.AbsoluteUri.TrimEnd('/') + "/contents/generations/tasks" + taskPath)))
            {
                // A null key is sent as an empty bearer token rather than leaving the header out.
                message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKeyProvider() ?? string.Empty);
                if (body != null) message.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // The request ends when either the caller's token or the timeout fires; the
                // resulting cancellation is not caught here.
                using (var timeout = new CancellationTokenSource(_requestTimeout))
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token))
                using (HttpResponseMessage response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                {
                    // The body is read even on failure, so MapFailure receives the service's error
                    // text.
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw VolcengineArkImageProvider.MapFailure(response.StatusCode, responseBody);
                    }
                    // An empty success body gives an empty JObject, so the callers' Value lookups
                    // return null instead of failing.
                    try { return string.IsNullOrWhiteSpace(responseBody) ? new JObject() : JObject.Parse(responseBody); }
                    catch (JsonException) { throw VolcengineArkImageProvider.Failure("InvalidResponse", "火山方舟返回了无法识别的响应。", true); }
                }
            }
        }
    }
}
