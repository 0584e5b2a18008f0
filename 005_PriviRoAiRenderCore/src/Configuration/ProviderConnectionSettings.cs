/*
 * Holds one provider connection's non-secret settings: endpoint, region, chosen model, a
 * credential reference ID, validation timestamps and cached model catalogs. Every property reads
 * and writes its backing field directly, with no checks. CreateVolcengineDefault supplies the
 * entry that AiRenderSettingsMigration.Upgrade fills in when VolcengineArk is missing.
 * BuildConnectionTestUri derives the probe address from BaseUrl.
 */
using System;
using System.Collections.Generic;

namespace PriviRo.AiRender.Core.Configuration
{
    /// <summary>
    /// ProviderConnections 内单个 provider 配置。
    /// 只保存非敏感元数据和稳定引用 ID。
    /// </summary>
    public sealed class ProviderConnectionSettings
    {
        public const string VolcengineDefaultRegion = "cn-beijing";
        public const string VolcengineDefaultBaseUrl = "https://ark.cn-beijing.volces.com/api/v3";
        internal const string LegacyBootstrapModelId = "doubao-seedream-5-0-lite-260128";

        /// <summary>
        /// Unlike the other strings, this has no initializer, so ProviderId is null until it is
        /// set.
        /// </summary>
        private string _providerId;
        private string _region = string.Empty;
        private string _baseUrl = string.Empty;
        private string _modelId = string.Empty;
        private string _credentialReferenceId = string.Empty;
        /// <summary>
        /// These stay null until a validation or catalog refresh stores a time.
        /// </summary>
        private DateTimeOffset? _lastValidatedAtUtc;
        private DateTimeOffset? _lastModelValidatedAtUtc;
        private string? _lastValidatedModelId;
        private DateTimeOffset? _lastModelCatalogRefreshUtc;
        /// <summary>
        /// Both caches start as empty lists, so reading them needs no null check unless a caller
        /// assigns null through the setter.
        /// </summary>
        private List<string> _cachedImageModelIds = new List<string>();
        private List<string> _cachedVideoModelIds = new List<string>();

        public string ProviderId
        {
            get => _providerId;
            set => _providerId = value;
        }

        public string Region
        {
            get => _region;
            set => _region = value;
        }

        public string BaseUrl
        {
            get => _baseUrl;
            set => _baseUrl = value;
        }

        public string ModelId
        {
            get => _modelId;
            set => _modelId = value;
        }

        public string CredentialReferenceId
        {
            get => _credentialReferenceId;
            set => _credentialReferenceId = value;
        }

        public DateTimeOffset? LastValidatedAtUtc
        {
            get => _lastValidatedAtUtc;
            set => _lastValidatedAtUtc = value;
        }

        public DateTimeOffset? LastModelValidatedAtUtc
        {
            get => _lastModelValidatedAtUtc;
            set => _lastModelValidatedAtUtc = value;
        }

        public string? LastValidatedModelId
        {
            get => _lastValidatedModelId;
            set => _lastValidatedModelId = value;
        }

        public DateTimeOffset? LastModelCatalogRefreshUtc
        {
            get => _lastModelCatalogRefreshUtc;
            set => _lastModelCatalogRefreshUtc = value;
        }

        /// <summary>
        /// 图片模型目录缓存（模型 ID 列表）。
        /// </summary>
        public List<string> CachedImageModelIds
        {
            get => _cachedImageModelIds;
            set => _cachedImageModelIds = value;
        }

        /// <summary>
        /// 视频模型目录缓存（模型 ID 列表）。
        /// </summary>
        public List<string> CachedVideoModelIds
        {
            get => _cachedVideoModelIds;
            set => _cachedVideoModelIds = value;
        }

        public static ProviderConnectionSettings CreateVolcengineDefault()
        {
            // ModelId is left empty, so the default entry has no model selected.
            // CredentialReferenceId is only a reference ID, not the key itself.
            return new ProviderConnectionSettings
            {
                ProviderId = "volcengine-ark-cn",
                Region = VolcengineDefaultRegion,
                BaseUrl = VolcengineDefaultBaseUrl,
                ModelId = string.Empty,
                CredentialReferenceId = "volcengine-ark-cn/default"
            };
        }

        /// <summary>
        /// The key probe is the /ping endpoint under BaseUrl; a BaseUrl that is not an absolute
        /// HTTPS address throws UriFormatException, since the key is sent to it.
        /// </summary>
        public Uri BuildConnectionTestUri()
        {
            // Trailing slashes are collapsed to exactly one so the relative "ping" is appended
            // rather than replacing the last segment. For example, ".../api/v3" becomes
            // ".../api/v3/" and resolves to ".../api/v3/ping"; without the slash it would resolve
            // to ".../api/ping". A null or blank BaseUrl also ends in UriFormatException.
            var baseUri = new Uri((BaseUrl ?? string.Empty).Trim().TrimEnd('/') + "/", UriKind.Absolute);
            if (baseUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(baseUri.UserInfo))
            {
                throw new UriFormatException("Base URL must be an absolute HTTPS address.");
            }
            return new Uri(baseUri, "ping");
        }
    }
}
