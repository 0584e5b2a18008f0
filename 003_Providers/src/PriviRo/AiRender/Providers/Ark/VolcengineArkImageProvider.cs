/*
 * Sends one image-generation request per call to a remote images API as a single synchronous POST
 * and turns the JSON reply into a submission. SubmitAsync reads each input file as a base64 data
 * URI in a fixed order: base image, depth image, region guide, then reference images.
 * BuildProviderPrompt tells the model that same order in its role guide. The request carries the
 * bearer key obtained at send time. A successful reply goes through ParseSubmission, and any other
 * status is converted by MapFailure into a ProviderRequestException. Status polling is unsupported
 * and cancelling does nothing remotely. The only shared state is the readonly configuration set in
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriviRo.AiRender.Core.Capture;
using PriviRo.AiRender.Core.Generation;

namespace PriviRo.AiRender.Providers.Ark
{
    /// <summary>
    /// Volcengine Ark Images API provider.
    /// </summary>
    public sealed class VolcengineArkImageProvider : IImageGenerationProvider, IProviderJobOperations
    {
        /// <summary>
        /// The 20 MiB limit (20,971,520 bytes) applies to each input file separately. It also keeps
        /// the int cast in ReadInputAsDataUriAsync from overflowing.
        /// </summary>
        private const long MaximumInputBytes = 20L * 1024L * 1024L;

        private readonly HttpClient _httpClient;
        private readonly Uri _baseUri;
        /// <summary>
        /// This is invoked on every submit, so a key changed between requests is picked up. If it
        /// returns null, the Authorization header carries an empty token.
        /// </summary>
        private readonly Func<string> _apiKeyProvider;
        /// <summary>
        /// The timeout covers the send, up to the response headers. It defaults to 15 minutes when
        /// the caller passes null.
        /// </summary>
        private readonly TimeSpan _requestTimeout;

        /// <summary>
        /// All arguments are checked here, so a constructed provider always has a client, an HTTPS
        /// base and a key source. The class never disposes the HttpClient it is given.
        /// </summary>
        public VolcengineArkImageProvider(HttpClient httpClient, Uri baseUri, Func<string> apiKeyProvider, TimeSpan? requestTimeout = null)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException("httpClient");
            _baseUri = ValidateBaseUri(baseUri);
            _apiKeyProvider = apiKeyProvider ?? throw new ArgumentNullException("apiKeyProvider");
            _requestTimeout = requestTimeout ?? TimeSpan.FromMinutes(15.0);
        }

        public string ProviderId
        {
            get { return ProviderConnectionDefinition.VolcengineProviderId; }
        }

        public async Task<ProviderSubmission> SubmitAsync(ImageGenerationRequest request, CancellationToken cancellationToken)
        {
            string prompt = BuildProviderPrompt(request);
            var images = new List<string>();
            // The order in which images are added must stay in step with BuildInputRoleGuide,
            // because the prompt refers to inputs by their position in this list.
            if (!string.IsNullOrWhiteSpace(request.BaseImagePath)) images.Add(await ReadInputAsDataUriAsync(request.BaseImagePath, cancellationToken).ConfigureAwait(false));
            if (!string.IsNullOrWhiteSpace(request.DepthImagePath)) images.Add(await ReadInputAsDataUriAsync(request.DepthImagePath, cancellationToken).ConfigureAwait(false));
            // In local-edit mode without a native mask, the guide image is always read. A blank or
            // missing guide path therefore fails with InputMissing before any network call is
            // made.
            if (request.IsLocalEdit && !request.UseNativeMask) images.Add(await ReadInputAsDataUriAsync(request.RegionGuideImagePath, cancellationToken).ConfigureAwait(false));
            foreach (string referencePath in request.ReferenceImagePaths)
            {
                images.Add(await ReadInputAsDataUriAsync(referencePath, cancellationToken).ConfigureAwait(false));
            }

            JObject payload = new JObject();
            payload["model"] = request.ModelId;
            payload["prompt"] = prompt;
            // A single input goes as a plain string and several go as an array; text-only requests
            // send no image field.
            if (images.Count > 0) payload["image"] = images.Count == 1 ? (JToken)new JValue(images[0]) : new JArray(images);
            // Width and height are formatted with the invariant culture, so 1024 by 768 always
            // becomes "1024x768" whatever the machine locale.
            payload["size"] = request.OutputSize.Width.ToString(CultureInfo.InvariantCulture) + "x" + request.OutputSize.Height.ToString(CultureInfo.InvariantCulture);
            // A request for 4 outputs sends "auto" with max_images 4. An OutputCount of 1, 0 or a
            // negative value sends "disabled" and no options.
            if (request.OutputCount > 1)
            {
                payload["sequential_image_generation"] = "auto";
                payload["sequential_image_generation_options"] = new JObject { ["max_images"] = request.OutputCount };
            }
            else
            {
                payload["sequential_image_generation"] = "disabled";
            }
            // Results are requested as URLs, which ParseSubmission then filters. Streaming is
            // turned off so the reply arrives as one JSON body.
            payload["response_format"] = "url";
            payload["stream"] = false;
            payload["watermark"] = request.AllowProviderWatermark;

            string body = payload.ToString(Formatting.None);
            // Trimming the trailing slash makes ".../api/v3/" and ".../api/v3" both resolve to
            // ".../api/v3/images/generations".
            using (var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri.AbsoluteUri.TrimEnd('/') + "/images/generations")))
            {
                message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKeyProvider() ?? string.Empty);
                message.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // The linked token fires when either the caller cancels or the request timeout
                // elapses, and it is passed to SendAsync.
                using (var timeout = new CancellationTokenSource(_requestTimeout))
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token))
                using (HttpResponseMessage response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                {
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Any non-2xx status skips parsing. The body is still read in full so
                    // MapFailure can inspect the provider's error code.
                    if (response.IsSuccessStatusCode)
                    {
                        return ParseSubmission(responseBody, response, request);
                    }
                    throw MapFailure(response.StatusCode, responseBody);
                }
            }
        }

        /// <summary>
        /// The prompt starts with the input role guide, then a label and the trimmed user prompt.
        /// Chinese instructions are then appended for depth use, for the local-edit mode (native
        /// mask versus visual region guide with RegionBounds embedded as text) and for the
        /// requested image count. Prompt must be non-null because Trim is called on it.
        /// </summary>
        private static string BuildProviderPrompt(ImageGenerationRequest request)
        {
            string prompt = BuildInputRoleGuide(request) + "\n用户提示词：\n" + request.Prompt.Trim();
            if (!string.IsNullOrWhiteSpace(request.DepthImagePath))
            {
                prompt += "\n系统深度辅助图仅用于理解建筑体量、前后关系、遮挡关系和空间层次，不要把它的灰度、颜色或图像风格复制到结果。严格保持彩色基础图的相机透视、构图和主要建筑几何关系。";
            }
            if (request.IsLocalEdit)
            {
                prompt += request.UseNativeMask ? "\n只修改蒙版白色区域，严格保持蒙版黑色区域不变。" :
                    "\n系统区域定位图与基础图完全同尺寸，其中红色半透明区域和红色边框标出了唯一允许修改的位置，位置坐标为 " + request.RegionBounds + "。只把用户要求应用到基础图中的该位置；不要把红色标记、边框或坐标画进结果；区域外的物体、材质、结构、光照和构图保持不变。当前接口不提供原生 Mask，此定位属于视觉语义引导。";
            }
            if (request.OutputCount > 1)
            {
                prompt += string.Format("\n请严格生成一组共{0}张相互独立的图片。", request.OutputCount);
            }
            return prompt;
        }

        /// <summary>
        /// This numbers the API inputs the way SubmitAsync adds them. For example, with a base
        /// image, a depth image, a region guide and two references, systemInputCount is 2, so
        /// references start at API input 2+2=4. The user's own numbering, which skips the system
        /// images, still starts at 2.
        /// </summary>
        private static string BuildInputRoleGuide(ImageGenerationRequest request)
        {
            bool hasPrimaryInput = !string.IsNullOrWhiteSpace(request.BaseImagePath);
            bool hasDepth = !string.IsNullOrWhiteSpace(request.DepthImagePath);
            bool hasRegionGuide = request.IsLocalEdit && !request.UseNativeMask && !string.IsNullOrWhiteSpace(request.RegionGuideImagePath);
            int systemInputCount = (hasDepth ? 1 : 0) + (hasRegionGuide ? 1 : 0);

            var guide = new StringBuilder("输入素材角色约定（优先于用户提示词中的图片编号）：");
            if (hasPrimaryInput)
            {
                guide.Append("API 输入图1是基础图，用户所说的“基础图”或“图1”均指它。");
            }
            if (hasDepth)
            {
                guide.Append("紧随基础图之后的是系统深度辅助图，不属于用户参考图，也不占用用户的“图N”编号。");
            }
            if (hasRegionGuide)
            {
                guide.Append("紧随" + (hasDepth ? "系统深度辅助图" : "基础图") + "之后的是系统区域定位图，不属于用户参考图，也不占用用户的“图N”编号。");
            }
            if (request.ReferenceImagePaths.Count > 0)
            {
                int firstReferenceInputNumber = (hasPrimaryInput ? 2 : 1) + systemInputCount;
                int firstReferenceUserNumber = hasPrimaryInput ? 2 : 1;
                guide.Append(string.Format("普通参考图从 API 输入图{0}开始；用户所说的“参考图k”按上传顺序计数，“图{1}”起依次对应参考图1、参考图2……。", firstReferenceInputNumber, firstReferenceUserNumber));
            }
            return guide.ToString();
        }

        /// <summary>
        /// Cancellation is honoured first. Otherwise this always throws, because results come back
        /// with the submission and there is no remote job to poll.
        /// </summary>
        public Task<ProviderJobSnapshot> GetStatusAsync(string remoteJobId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throw new NotSupportedException("Seedream 图片生成接口在当前实现中同步返回结果。");
        }

        /// <summary>
        /// There is nothing remote to cancel, so this completes at once unless the token is already
        /// cancelled.
        /// </summary>
        public Task CancelAsync(string remoteJobId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Malformed JSON becomes a retryable InvalidResponse. Items without an absolute HTTPS url,
        /// or with credentials in that url, are skipped silently. A non-array "data" field yields
        /// no results.
        /// </summary>
        private static ProviderSubmission ParseSubmission(string body, HttpResponseMessage response, ImageGenerationRequest request)
        {
            JObject payload;
            try { payload = JObject.Parse(body); }
            catch (JsonException) { throw Failure("InvalidResponse", "火山方舟返回了无法识别的响应。", true); }
            var results = new List<ProviderResult>();
            var data = payload["data"] as JArray;
            if (data != null)
            {
                for (int index = 0; index < data.Count; index += 1)
                {
                    Uri uri;
                    if (Uri.TryCreate(data[index]?["url"]?.Value<string>(), UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo))
                    {
                        string identifier = data[index]?["id"]?.Value<string>();
                        Tuple<int, int> dimensions = ParseResultSize(data[index]?["size"]?.Value<string>(), request.OutputSize);
                        // A missing id falls back to a 1-based positional name, so the third item
                        // becomes "result-3". The size falls back to the requested OutputSize.
                        results.Add(new ProviderResult { ResultId = string.IsNullOrWhiteSpace(identifier) ? "result-" + (index + 1).ToString(CultureInfo.InvariantCulture) : identifier, SourceUri = uri, Width = dimensions.Item1, Height = dimensions.Item2 });
                    }
                }
            }
            if (results.Count == 0)
            {
                throw Failure("EmptyResult", "火山方舟没有返回可下载的 HTTPS 图片结果。", true);
            }
            // The job id is the body's "id" when present. Otherwise it is all X-Request-Id header
            // values joined together, and failing both it is the caller's ClientRequestId.
            string jobId = payload.Value<string>("id");
            IEnumerable<string> requestId;
            if (string.IsNullOrWhiteSpace(jobId) && response.Headers.TryGetValues("X-Request-Id", out requestId))
            {
                jobId = string.Join(string.Empty, requestId);
            }
            return new ProviderSubmission(string.IsNullOrWhiteSpace(jobId) ? request.ClientRequestId : jobId, true, results);
        }

        /// <summary>
        /// The checks run in order and the first match wins. A 400 whose provider code contains
        /// "content_filter" becomes SafetyRejected, and a 500 whose code contains "quota" becomes a
        /// non-retryable Billing error. Only RateLimited and ServiceUnavailable are marked
        /// retryable here.
        /// </summary>
        internal static ProviderRequestException MapFailure(HttpStatusCode statusCode, string responseBody)
        {
            int code = (int)statusCode;
            string providerCode = ReadProviderErrorCode(responseBody);
            if (statusCode == HttpStatusCode.Unauthorized)
            {
                return Failure("Authentication", "API Key 无效或已过期，请重新测试连接。");
            }
            if (statusCode == HttpStatusCode.Forbidden)
            {
                return Failure("Permission", "当前账号没有该 Seedream 模型权限，请在火山方舟控制台开通后重试。");
            }
            if (statusCode == HttpStatusCode.PaymentRequired || ContainsAny(providerCode, "quota", "balance", "billing"))
            {
                return Failure("Billing", "账号余额或模型配额不足，请检查火山方舟费用与配额。");
            }
            if (code == 429)
            {
                return Failure("RateLimited", "火山方舟请求过于频繁，请稍后重试。", true);
            }
            if (statusCode == HttpStatusCode.NotFound || ContainsAny(providerCode, "model_not_found", "modelnotfound"))
            {
                return Failure("ModelNotFound", "所选 Seedream 模型不存在或当前区域不可用，请检查模型开通状态。");
            }
            if (ContainsAny(providerCode, "safety", "sensitive", "content_filter"))
            {
                return Failure("SafetyRejected", "请求因内容安全策略被拒绝，请调整提示词或输入图片。");
            }
            if (statusCode == HttpStatusCode.BadRequest || code == 422)
            {
                return Failure("InvalidRequest", "Seedream 拒绝了生成参数，请检查输入图片、尺寸和提示词。" + SafeProviderCodeSuffix(providerCode));
            }
            if (code >= 500)
            {
                return Failure("ServiceUnavailable", "火山方舟服务暂时不可用，请稍后重试。", true);
            }
            return Failure("ProviderError", string.Format("火山方舟请求失败（HTTP {0}）。", code));
        }

        /// <summary>
        /// An error.code value nested in an object wins over a top-level code. An empty or non-JSON
        /// body yields an empty string, which no ContainsAny check matches.
        /// </summary>
        private static string ReadProviderErrorCode(string responseBody)
        {
            try
            {
                JObject payload = JObject.Parse(responseBody);
                return payload["error"]?["code"]?.Value<string>() ?? payload["code"]?.Value<string>() ?? string.Empty;
            }
            catch (JsonException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// "2048x1536" gives (2048, 1536). NumberStyles.None rejects signs and spaces, so values
        /// like "2048 x 1536", "0x512", an overflowing number or a missing part all fall back to
        /// the requested size.
        /// </summary>
        private static Tuple<int, int> ParseResultSize(string value, PixelSize fallback)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                string[] parts = value.Split('x');
                int width;
                int height;
                if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out width)
                    && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out height)
                    && width > 0 && height > 0)
                {
                    return Tuple.Create(width, height);
                }
            }
            return Tuple.Create(fallback.Width, fallback.Height);
        }

        /// <summary>
        /// The match is a case-insensitive substring test, so "ModelNotFound" matches
        /// "modelnotfound". The value must not be null.
        /// </summary>
        private static bool ContainsAny(string value, params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (value.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The provider code is echoed to the user only when it has 1 to 64 characters, all
        /// letters, digits, '_', '-' or '.'. Anything else is dropped, so arbitrary response text
        /// never reaches the message.
        /// </summary>
        private static string SafeProviderCodeSuffix(string providerCode)
        {
            if (string.IsNullOrWhiteSpace(providerCode) || providerCode.Length > 64)
            {
                return string.Empty;
            }
            foreach (char character in providerCode)
            {
                if (!char.IsLetterOrDigit(character) && character != '_' && character != '-' && character != '.')
                {
                    return string.Empty;
                }
            }
            return "（服务代码：" + providerCode + "）";
        }

        /// <summary>
        /// The existence and size checks run first, and the extension is checked before anything is
        /// read. Base64 grows the payload by about 4/3, so a 20 MiB file becomes roughly 28 million
        /// characters in the JSON body. The same InputMissing error is used for every input path,
        /// not only the base image.
        /// </summary>
        internal static async Task<string> ReadInputAsDataUriAsync(string path, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw Failure("InputMissing", "Rhino 视窗截图不存在，请重新获取截图。");
            }
            var info = new FileInfo(path);
            if (info.Length <= 0 || info.Length > MaximumInputBytes)
            {
                throw Failure("InputSize", "输入图片为空或超过 20 MB 限制。");
            }
            string mimeType = GetMimeType(info.Extension);
            byte[] bytes;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            using (var memory = new MemoryStream(checked((int)info.Length)))
            {
                await stream.CopyToAsync(memory, 81920, cancellationToken).ConfigureAwait(false);
                bytes = memory.ToArray();
            }
            return "data:" + mimeType + ";base64," + Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// The MIME type is chosen from the extension alone, without looking at the file contents.
        /// Matching ignores case, so ".PNG" maps to image/png, and an empty extension fails with
        /// InputFormat.
        /// </summary>
        private static string GetMimeType(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".webp": return "image/webp";
                default: throw Failure("InputFormat", "输入图片必须是 PNG、JPEG 或 WebP 格式。");
            }
        }

        /// <summary>
        /// The same instance is returned unchanged once it passes the checks.
        /// </summary>
        internal static Uri ValidateBaseUri(Uri baseUri)
        {
            if (baseUri == null) throw new ArgumentNullException("baseUri");
            // An HTTPS base with no credentials is required because the bearer key is sent to it.
            // The request path is appended to this URI, which already names the API version
            // (e.g. ".../api/v3"), with or without a trailing slash.
            if (!baseUri.IsAbsoluteUri || baseUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(baseUri.UserInfo))
                throw new ArgumentException("Ark Base URL must be an absolute HTTPS URI.", "baseUri");
            return baseUri;
        }

        /// <summary>
        /// Failures are non-retryable unless the caller passes true.
        /// </summary>
        internal static ProviderRequestException Failure(string code, string message, bool isRetryable = false)
        {
            return new ProviderRequestException(code, message, isRetryable);
        }
    }
}
