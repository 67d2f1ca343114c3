namespace OutlineLegacy.ViewModels;

using System;
using System.Threading.Tasks;
using Outline.Legacy.Models;
using Outline.Legacy.Services;

/// <summary>
/// State and commands of the main window. No WPF type is used here, so the logic also runs where
/// only the services do.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly SettingsStore _settingsStore = new SettingsStore(LegacyPaths.Settings);
    private readonly RemoteConfigService _remoteConfig = new RemoteConfigService();
    private readonly IpPoolService _ipPool = new IpPoolService();
    private readonly HostedFallbackService _fallback;
    private readonly V2BoardApiService _api;
    private readonly UpdateService _updates;
    private AppSettings _settings = new AppSettings();
    private string _authData = string.Empty;
    private HostedAccount _account;
    private HostedSubscription _subscription;
    private UpdateCheckResult _update;
    private string _statusText = string.Empty;
    private CoreClient _core;
    private bool _systemProxySet;

    public MainViewModel()
    {
        _fallback = new HostedFallbackService(_ipPool);
        _api = new V2BoardApiService(null, _fallback);
        _updates = new UpdateService(_remoteConfig);
    }

    public AppSettings Settings => _settings;
    public bool IsSignedIn => !string.IsNullOrEmpty(_authData);
    public HostedAccount Account { get => _account; private set => Set(ref _account, value, nameof(Account)); }
    public HostedSubscription Subscription { get => _subscription; private set => Set(ref _subscription, value, nameof(Subscription)); }
    public UpdateCheckResult Update { get => _update; private set => Set(ref _update, value, nameof(Update)); }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value ?? string.Empty, nameof(StatusText)); }

    /// <summary>
    /// Each step reports its own error in StatusText and the start goes on; an unauthorized answer
    /// clears the stored session.
    /// </summary>
    public async Task InitializeAsync()
    {
        var stored = _settingsStore.Load();
        _settings = stored.Settings;
        SetAuthData(stored.AuthData);
        OnPropertyChanged(nameof(Settings));
        try
        {
            var config = await _remoteConfig.FetchAsync();
            _api.SetDomains(config.Domains);
            if (_settings.AutoUpdate) Update = _updates.CheckConfiguration(config);
        }
        catch (Exception)
        {
            StatusText = "暂时无法获取服务配置，请稍后重试。";
        }
        if (IsSignedIn) await LoadAccountAsync();
    }

    private async Task LoadAccountAsync()
    {
        try
        {
            Account = await _api.GetAccountAsync(_authData);
            Subscription = await _api.GetSubscriptionAsync(_authData);
        }
        catch (Exception e)
        {
            var api = e as HostedApiException;
            if (api != null && api.IsUnauthorized)
            {
                _settingsStore.ClearSession(_settings);
                SetAuthData(string.Empty);
            }
            StatusText = e.Message;
        }
    }

    private void SetAuthData(string authData)
    {
        _authData = authData ?? string.Empty;
        OnPropertyChanged(nameof(IsSignedIn));
    }

    /// <summary>
    /// Clears the system proxy only when this run set it, and stops the proxy core if one runs.
    /// Safe to call more than once.
    /// </summary>
    public void ShutdownSynchronously()
    {
        if (_systemProxySet)
        {
            _systemProxySet = false;
            try { SystemProxyService.Disable(); }
            catch (Exception e) { CrashLog.Write("shutdown", e); }
        }
        var core = _core;
        _core = null;
        if (core != null) core.Dispose();
    }

    public void Dispose()
    {
        _api.Dispose();
        _fallback.Dispose();
        _ipPool.Dispose();
    }
}
