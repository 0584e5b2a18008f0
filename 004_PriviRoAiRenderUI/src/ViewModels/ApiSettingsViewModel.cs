/*
 * Backs a settings screen for one AI provider connection. LoadAsync reads saved settings through a
 * migration step and fetches the API key from the credential store. SaveAsync checks that the base
 * URL is HTTPS, then writes the settings and either stores or deletes the key. TestConnectionAsync
 * runs the connection tester against the values currently being edited. All three share the
 * in-memory settings, the stored key, the last successful validation time and the last tested key.
 * RefreshConnectionSummary turns the stored key and validation time into status text and a brush.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using PriviRo.AiRender.Core.Configuration;

namespace PriviRo.AiRender.UI.ViewModels;

public sealed class ApiSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Each brush is frozen once and shared by every instance. A frozen brush is read-only and can
    /// be read from any thread, which matters because the async methods resume with
    /// ConfigureAwait(false) and may set these properties away from the UI thread.
    /// </summary>
    private static readonly Brush NeutralBrush = CreateFrozenBrush(102, 112, 133);
    private static readonly Brush SuccessBrush = CreateFrozenBrush(2, 122, 72);
    private static readonly Brush WarningBrush = CreateFrozenBrush(181, 71, 8);
    private static readonly Brush ErrorBrush = CreateFrozenBrush(217, 45, 32);

    private readonly IAiRenderSettingsStore _settingsStore;
    private readonly ICredentialStore _credentialStore;
    private readonly IProviderConnectionTester _connectionTester;
    /// <summary>
    /// Starts from the provider defaults so the constructor can fill BaseUrl and ModelId before
    /// LoadAsync replaces this object.
    /// </summary>
    private AiRenderSettings _settings = new() { VolcengineArk = ProviderConnectionSettings.CreateVolcengineDefault() };
    private string _baseUrl = string.Empty;
    private string _modelId = string.Empty;
    private string _credentialStatus = "正在读取设置…";
    /// <summary>
    /// Key as last read from or written to the credential store. Null means none is stored, which
    /// RefreshConnectionSummary shows as unconfigured.
    /// </summary>
    private string? _storedApiKey;
    private string _connectionTestStatus = "测试连接不会生成图片；模型 ID 将在首次真实生成时验证。";
    private Brush _connectionTestForeground = NeutralBrush;
    private bool _isTestingConnection;
    private string _connectionStateText = "○ 未配置";
    private Brush _connectionStateForeground = NeutralBrush;
    private string _lastValidatedText = "从未验证";
    /// <summary>
    /// Time of the last verified credential test. It is seeded from saved settings on load and
    /// written back on save.
    /// </summary>
    private DateTimeOffset? _lastSuccessfulValidationAtUtc;
    /// <summary>
    /// Trimmed key from the most recent verified test, so that saving that same key keeps its
    /// validation time instead of clearing it.
    /// </summary>
    private string? _lastSuccessfullyTestedApiKey;
    private string _modelValidationText = "模型权限将在首次真实生成时验证。";

    public ApiSettingsViewModel(
        IAiRenderSettingsStore settingsStore,
        ICredentialStore credentialStore,
        IProviderConnectionTester connectionTester)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _connectionTester = connectionTester ?? throw new ArgumentNullException(nameof(connectionTester));

        // Fields are set directly rather than through the properties, so construction raises no
        // change notifications.
        _baseUrl = _settings.VolcengineArk.BaseUrl;
        _modelId = _settings.VolcengineArk.ModelId;
    }

    public string Region => ProviderConnectionSettings.VolcengineDefaultRegion;

    public string BaseUrl
    {
        get => _baseUrl;
        set => SetProperty(ref _baseUrl, value);
    }

    public string ModelId
    {
        get => _modelId;
        set => SetProperty(ref _modelId, value);
    }

    public string CredentialStatus
    {
        get => _credentialStatus;
        private set => SetProperty(ref _credentialStatus, value);
    }

    public string? StoredApiKey
    {
        get => _storedApiKey;
        private set => SetProperty(ref _storedApiKey, value);
    }

    public string ConnectionTestStatus
    {
        get => _connectionTestStatus;
        private set => SetProperty(ref _connectionTestStatus, value);
    }

    public Brush ConnectionTestForeground
    {
        get => _connectionTestForeground;
        private set => SetProperty(ref _connectionTestForeground, value);
    }

    public bool IsTestingConnection
    {
        get => _isTestingConnection;
        private set => SetProperty(ref _isTestingConnection, value);
    }

    public string ConnectionStateText
    {
        get => _connectionStateText;
        private set => SetProperty(ref _connectionStateText, value);
    }

    public Brush ConnectionStateForeground
    {
        get => _connectionStateForeground;
        private set => SetProperty(ref _connectionStateForeground, value);
    }

    public string LastValidatedText
    {
        get => _lastValidatedText;
        private set => SetProperty(ref _lastValidatedText, value);
    }

    public string ModelValidationText
    {
        get => _modelValidationText;
        private set => SetProperty(ref _modelValidationText, value);
    }

    public async Task LoadAsync()
    {
        // Upgrade runs before any field is read so older saved shapes are normalized first.
        // Loading cannot be cancelled.
        _settings = AiRenderSettingsMigration.Upgrade(await _settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(false));
        BaseUrl = _settings.VolcengineArk.BaseUrl;
        ModelId = _settings.VolcengineArk.ModelId ?? string.Empty;
        // A success time is shown only when the last validated model ID matches the loaded one
        // exactly under ordinal comparison. For example, a validated "abc" against a current "ABC"
        // falls back to the pending text.
        ModelValidationText = string.Equals(
            _settings.VolcengineArk.LastValidatedModelId,
            ModelId,
            StringComparison.Ordinal) &&
            _settings.VolcengineArk.LastModelValidatedAtUtc is { } validatedAtUtc
            ? $"该模型已于 {FormatValidationTime(validatedAtUtc)} 成功生成。"
            : "模型权限将在首次真实生成时验证。";
        StoredApiKey = _credentialStore.ReadSecret(_settings.VolcengineArk.CredentialReferenceId);
        _lastSuccessfulValidationAtUtc = _settings.VolcengineArk.LastValidatedAtUtc;
        // The summary depends on both StoredApiKey and the validation time, so it must run after
        // both are set.
        RefreshConnectionSummary();
        CredentialStatus = StoredApiKey is null
            ? "尚未保存 API Key"
            : "API Key 已从 Windows 凭据管理器载入";
    }

    public async Task SaveAsync(string? apiKey, bool rememberApiKey)
    {
        if (!Uri.TryCreate(BaseUrl?.Trim(), UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Base URL 必须是有效的 HTTPS 地址。");
        }

        _settings.VolcengineArk.Region = ProviderConnectionSettings.VolcengineDefaultRegion;
        _settings.VolcengineArk.BaseUrl = BaseUrl.Trim();
        _settings.VolcengineArk.ModelId = ModelId?.Trim() ?? string.Empty;
        // Changing the model ID drops its earlier validation record, so a success recorded for a
        // different model is not carried over.
        if (!string.Equals(
            _settings.VolcengineArk.LastValidatedModelId,
            _settings.VolcengineArk.ModelId,
            StringComparison.Ordinal))
        {
            _settings.VolcengineArk.LastValidatedModelId = null;
            _settings.VolcengineArk.LastModelValidatedAtUtc = null;
            ModelValidationText = "模型权限将在首次真实生成时验证。";
        }

        var normalizedApiKey = apiKey?.Trim();
        // Say key "k1" is stored and verified at time T. Saving "k1" again, or saving the key that
        // was just tested, keeps T. Saving an untested "k2" clears T, so the summary shows the key
        // as configured but untested.
        if (!string.IsNullOrWhiteSpace(normalizedApiKey) &&
            !string.Equals(normalizedApiKey, _lastSuccessfullyTestedApiKey, StringComparison.Ordinal) &&
            !string.Equals(normalizedApiKey, StoredApiKey, StringComparison.Ordinal))
        {
            _lastSuccessfulValidationAtUtc = null;
        }
        // When remembering, a blank key leaves the stored secret as it is. When not remembering,
        // the secret is deleted and the validation time is cleared whatever key was passed.
        if (rememberApiKey)
        {
            if (!string.IsNullOrWhiteSpace(normalizedApiKey))
            {
                _credentialStore.WriteSecret(_settings.VolcengineArk.CredentialReferenceId, normalizedApiKey);
                StoredApiKey = normalizedApiKey;
            }
        }
        else
        {
            _credentialStore.DeleteSecret(_settings.VolcengineArk.CredentialReferenceId);
            StoredApiKey = null;
            _lastSuccessfulValidationAtUtc = null;
        }

        // The validation time reaches the settings object only here, just before saving, so the
        // saved value reflects the decisions made above.
        _settings.VolcengineArk.LastValidatedAtUtc = _lastSuccessfulValidationAtUtc;
        await _settingsStore.SaveAsync(_settings, CancellationToken.None).ConfigureAwait(false);
        // The summary shows the saved key and validation time, as after LoadAsync.
        RefreshConnectionSummary();
        CredentialStatus = rememberApiKey && StoredApiKey is not null
            ? "设置已保存；API Key 已由 Windows 凭据管理器记住"
            : "设置已保存；未记住 API Key";
    }

    public async Task TestConnectionAsync(string? apiKey, CancellationToken cancellationToken)
    {
        // A call made while a test is already running returns at once and leaves the status
        // untouched.
        if (IsTestingConnection)
        {
            return;
        }
        IsTestingConnection = true;
        ConnectionTestForeground = NeutralBrush;
        ConnectionTestStatus = "正在通过官方 /ping 端点验证 API Key…";
        ConnectionStateText = "◐ 正在测试";
        ConnectionStateForeground = WarningBrush;

        try
        {
            // Builds a separate settings object from the unsaved edit fields. The test checks what
            // the user typed without changing _settings, while provider, region and credential
            // reference come from the saved settings.
            var settings = new ProviderConnectionSettings
            {
                ProviderId = _settings.VolcengineArk.ProviderId,
                Region = _settings.VolcengineArk.Region,
                BaseUrl = BaseUrl?.Trim() ?? string.Empty,
                ModelId = ModelId?.Trim() ?? string.Empty,
                CredentialReferenceId = _settings.VolcengineArk.CredentialReferenceId
            };

            // The key is passed untrimmed. The result sets the colour: verified gives success,
            // otherwise the error flag chooses between error and warning.
            var result = await _connectionTester.TestAsync(settings, apiKey, cancellationToken).ConfigureAwait(false);
            ConnectionTestStatus = result.Message;
            ConnectionTestForeground = result.IsCredentialVerified
                ? SuccessBrush
                : result.IsError ? ErrorBrush : WarningBrush;
            if (result.IsCredentialVerified)
            {
                // The validation time is held only in memory until SaveAsync persists it.
                _lastSuccessfulValidationAtUtc = DateTimeOffset.UtcNow;
                _lastSuccessfullyTestedApiKey = apiKey?.Trim();
                ConnectionStateText = "● 已连接";
                ConnectionStateForeground = SuccessBrush;
                LastValidatedText = FormatValidationTime(_lastSuccessfulValidationAtUtc.Value);
            }
            else
            {
                // An unverified result without the error flag is shown as unconfirmed rather than
                // failed.
                ConnectionStateText = result.IsError ? "○ 连接失败" : "◐ 无法确认";
                ConnectionStateForeground = result.IsError ? ErrorBrush : WarningBrush;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation rebuilds the summary from stored state, replacing the "testing"
            // indicator set above.
            ConnectionTestStatus = "连接测试已取消。";
            ConnectionTestForeground = NeutralBrush;
            RefreshConnectionSummary();
        }
        catch (Exception)
        {
            // Unexpected errors mark the connection as failed and are rethrown to the caller.
            ConnectionTestStatus = "连接测试发生未预期错误，请查看 Rhino 命令历史。";
            ConnectionTestForeground = ErrorBrush;
            ConnectionStateText = "○ 连接失败";
            ConnectionStateForeground = ErrorBrush;
            throw;
        }
        finally
        {
            // This runs on every path, including the rethrow, so a failed or cancelled test never
            // leaves later tests blocked by the guard.
            IsTestingConnection = false;
        }
    }

    private static Brush CreateFrozenBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Picks one of three states: no stored key, a stored key with a validation time, or a stored
    /// key without one. It looks at the stored key, not the key in the edit box.
    /// </summary>
    private void RefreshConnectionSummary()
    {
        if (StoredApiKey is null)
        {
            ConnectionStateText = "○ 未配置";
            ConnectionStateForeground = NeutralBrush;
            LastValidatedText = "从未验证";
            return;
        }

        if (_lastSuccessfulValidationAtUtc is { } validatedAtUtc)
        {
            ConnectionStateText = "● 已验证";
            ConnectionStateForeground = SuccessBrush;
            LastValidatedText = FormatValidationTime(validatedAtUtc);
        }
        else
        {
            ConnectionStateText = "◐ 已配置，待测试";
            ConnectionStateForeground = WarningBrush;
            LastValidatedText = "从未验证";
        }
    }

    private static string FormatValidationTime(DateTimeOffset validatedAtUtc)
    {
        // Converts the time to the machine's local zone. In the fixed pattern, the ':' takes the
        // current culture's time separator.
        var localTime = validatedAtUtc.ToLocalTime();
        return localTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
    }
}
