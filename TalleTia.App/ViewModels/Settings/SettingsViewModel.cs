using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using TalleTia.App.Services;
using TalleTia.App.ViewModels;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.ViewModels.Settings;

/// <summary>
/// View-model для страницы настроек.
///
/// <list type="bullet">
///   <item><description>Тема — переключается мгновенно через <see cref="ThemeService"/>.</description></item>
///   <item><description>Язык — переключается мгновенно через <see cref="LocalizationService"/>.</description></item>
///   <item><description>Политика обновления, флаги трея, автозапуска и debug-логов,
///     пути к бинарникам — записываются командой <see cref="SaveCommand"/>;
///     автозапуск также вызывает <see cref="IStartupService.SetAutoStartEnabledAsync"/>,
///     а пути применяются к сервисам подключения.</description></item>
/// </list>
///
/// Все пользовательские строки резолвятся через <see cref="Loc.Get(string)"/>,
/// поэтому страница автоматически перерисовывается при смене языка (через
/// <see cref="OnLocaleChanged"/>).
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase, IDisposable
{
    // -------------------------------------------------------------------
    // Зависимости
    // -------------------------------------------------------------------
    private readonly ISettingsService _settingsService;
    private readonly IStartupService _startupService;
    private readonly IUpdateService _updateService;
    private readonly ThemeService _themeService;
    private readonly LocalizationService _localizationService;
    private readonly ITrustTunnelService _vpnService;
    private readonly IAmneziaWgService _amneziaWgService;
    private readonly ILogger<SettingsViewModel> _logger;

    /// <summary>
    /// Флаг, чтобы во время первоначальной загрузки настроек мы не применяли
    /// тему и язык повторно через сервисы.
    /// </summary>
    private bool _suppressLiveApply;

    // -------------------------------------------------------------------
    // Backing fields
    // -------------------------------------------------------------------
    [ObservableProperty]
    private AppTheme _theme;

    [ObservableProperty]
    private string _language = "ru";

    [ObservableProperty]
    private UpdatePolicy _updatePolicy;

    [ObservableProperty]
    private bool _minimizeToTrayOnClose;

    [ObservableProperty]
    private bool _autoStart;

    [ObservableProperty]
    private bool _autoConnectOnStartup;

    [ObservableProperty]
    private string _binaryPath = "";

    [ObservableProperty]
    private bool _showTrustTunnelDebugLogs;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AmneziaWgStatusLabel))]
    private string _amneziaWgBinaryPath = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AmneziaWgStatusLabel))]
    private bool _isAmneziaWgInstalled;

    // -------------------------------------------------------------------
    // UI state
    // -------------------------------------------------------------------
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isBusy;

    /// <summary>
    /// Флаг активной ручной проверки обновлений. Используется для блокировки
    /// кнопки и подмены её текста на «Проверяется…».
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    [NotifyPropertyChangedFor(nameof(CheckUpdatesButtonLabel))]
    private bool _isCheckingForUpdates;

    /// <summary>
    /// Короткое сообщение о результате — например «Проверка обновлений…» во
    /// время <see cref="CheckForUpdatesCommand"/> или «Обновлений нет» после неё.
    /// </summary>
    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Признак ошибки в <see cref="StatusMessage"/>.
    /// </summary>
    [ObservableProperty]
    private bool _hasError;

    // -------------------------------------------------------------------
    // Доступные коллекции
    // -------------------------------------------------------------------
    /// <summary>Список тем, доступных пользователю.</summary>
    public IReadOnlyList<AppTheme> ThemeOptions { get; } = new[]
    {
        AppTheme.SleepyPrincess,
        AppTheme.DemonesEngineer
    };

    /// <summary>
    /// Список поддерживаемых языков. Любые другие коды (например,
    /// залипшие в settings.json после апгрейда) сводятся к одному из них
    /// через <see cref="NormalizeLanguage"/>.
    /// </summary>
    public IReadOnlyList<string> LanguageOptions { get; } = new[] { "ru", "en" };

    /// <summary>Список политик обновления.</summary>
    public IReadOnlyList<UpdatePolicy> UpdatePolicyOptions { get; } = new[]
    {
        UpdatePolicy.AutoInstall,
        UpdatePolicy.NotifyOnly,
        UpdatePolicy.Never
    };

    // -------------------------------------------------------------------
    // Конструктор
    // -------------------------------------------------------------------
    /// <summary>
    /// Создаёт VM и загружает в неё текущие настройки.
    /// </summary>
    public SettingsViewModel(
        ISettingsService settingsService,
        IStartupService startupService,
        IUpdateService updateService,
        ThemeService themeService,
        LocalizationService localizationService,
        ITrustTunnelService vpnService,
        IAmneziaWgService amneziaWgService,
        ILogger<SettingsViewModel> logger)
    {
        _settingsService        = settingsService;
        _startupService         = startupService;
        _updateService          = updateService;
        _themeService           = themeService;
        _localizationService    = localizationService;
        _vpnService             = vpnService;
        _amneziaWgService       = amneziaWgService;
        _logger                 = logger;

        // Header для TabItem — берём статичную строку, чтобы не зависеть
        // от последовательности инициализации Loc внутри конструктора.
        Header = "Настройки";

        // Ключ локализации для динамического заголовка TabItem.
        HeaderKey = "nav_settings";

        LoadFromSettings();

        // Subscribes to a static event. Only Dispose removes the handler, so an undisposed
        // instance stays reachable from Loc.
        Loc.LanguageChanged += OnLocaleChanged;
    }

    /// <summary>
    /// Copies the stored settings in. MainWindow runs it again when onboarding completes, because
    /// this view model is built before the wizard saves its choices.
    /// </summary>
    internal void LoadFromSettings()
    {
        // Blocks the live-apply hooks while stored values are copied in, so the theme and language
        // services are not called again at load. ClearStatus is a no-op here, because
        // StatusMessage is still null.
        _suppressLiveApply = true;

        var s = _settingsService.Current;
        Theme           = s.Theme;
        // Normalized on load, so the language picker always finds the value in LanguageOptions.
        // For example, a stored "en-US" becomes "en".
        Language        = NormalizeLanguage(s.Language);
        UpdatePolicy    = s.UpdatePolicy;
        MinimizeToTrayOnClose = s.MinimizeToTrayOnClose;
        AutoStart       = s.AutoStart;
        AutoConnectOnStartup = s.AutoConnectOnStartup;
        // A null path becomes "", so the text box and the IsNullOrWhiteSpace checks never see
        // null.
        BinaryPath      = s.BinaryPath ?? "";
        ShowTrustTunnelDebugLogs = s.ShowTrustTunnelDebugLogs;
        AmneziaWgBinaryPath = s.AmneziaWgBinaryPath ?? "";
        // This overrides the value that OnAmneziaWgBinaryPathChanged computed during the
        // assignment above. AmneziaWG counts as installed if the protocol list has it or a
        // non-blank path is stored.
        IsAmneziaWgInstalled = s.InstalledProtocols.Contains(VpnProtocol.AmneziaWG) ||
                               !string.IsNullOrWhiteSpace(s.AmneziaWgBinaryPath);

        // Must be reset after the last assignment. From here on, every Theme or Language change is
        // applied at once.
        _suppressLiveApply = false;
    }

    // -------------------------------------------------------------------
    // События-запросы к MainWindow
    // -------------------------------------------------------------------
    /// <summary>
    /// «Пожелание» перейти на вкладку <c>Installer</c>.
    /// </summary>
    public event Action? NavigateToInstallerRequested;

    /// <summary>
    /// This does nothing when MainWindow has not subscribed.
    /// </summary>
    [RelayCommand]
    private void OpenInstaller() => NavigateToInstallerRequested?.Invoke();

    // -------------------------------------------------------------------
    // Локализованные подписи (computed properties)
    // -------------------------------------------------------------------
    // Все метки вычисляемые, а не статические ресурсы. UI рисует X.Label,
    // и любой INotifyPropertyChanged забирает новое значение.
    public string SectionInterfaceLabel   => Loc.Get("settings_section_interface");
    public string SectionBehaviorLabel    => Loc.Get("settings_section_behavior");
    public string SectionTrustTunnelLabel => Loc.Get("settings_section_trusttunnel");
    public string ThemeLabel              => Loc.Get("settings_theme");
    public string LanguageLabel           => Loc.Get("settings_language");
    public string UpdatePolicyLabel       => Loc.Get("settings_update_policy");
    public string CheckUpdatesLabel       => Loc.Get("settings_check_updates");

    /// <summary>
    /// Подпись кнопки «Проверить обновления» сейчас: при активной проверке —
    /// «Проверяется…», иначе обычное «Проверить обновления сейчас». Полагается на
    /// <see cref="IsCheckingForUpdates"/>, который переключается синхронно с
    /// логикой <see cref="CheckForUpdatesCommand"/>.
    /// </summary>
    public string CheckUpdatesButtonLabel => IsCheckingForUpdates
        ? Loc.Get("settings_update_checking")
        : Loc.Get("settings_check_updates_now");

    public string MinimizeToTrayLabel     => Loc.Get("settings_minimize_to_tray");

    public string AutoStartLabel          => Loc.Get("settings_autostart");
    public string AutoStartHintLabel      => Loc.Get("settings_autostart_hint");
    public string AutoConnectOnStartupLabel => Loc.Get("settings_auto_connect_on_startup");
    public string AutoConnectOnStartupHintLabel => Loc.Get("settings_auto_connect_on_startup_hint");

    public string BinaryPathLabel         => Loc.Get("settings_binary_path");
    public string BinaryPathHintLabel     => Loc.Get("settings_binary_path_hint");

    public string ShowTrustTunnelDebugLogsLabel    => Loc.Get("settings_show_trusttunnel_debug");
    public string ShowTrustTunnelDebugLogsHintLabel => Loc.Get("settings_show_trusttunnel_debug_hint");

    public string BrowseLabel             => Loc.Get("editor_browse");
    public string SaveLabel               => Loc.Get("save");
    public string SavedLabel              => Loc.Get("settings_saved");

    public string OpenInstallerLabel      => Loc.Get("settings_open_installer");
    public string OpenInstallerHintLabel  => Loc.Get("settings_open_installer_hint");

    public string SectionProtocolsLabel        => Loc.Get("settings_section_protocols");
    public string AmneziaWgBinaryPathLabel     => Loc.Get("settings_amneziawg_binary_path");
    public string AmneziaWgBinaryPathHintLabel => Loc.Get("settings_amneziawg_binary_path_hint");
    public string InstallAmneziaWgLabel        => Loc.Get("settings_amneziawg_install");
    /// <summary>
    /// Recomputed whenever IsAmneziaWgInstalled or AmneziaWgBinaryPath changes, via
    /// NotifyPropertyChangedFor.
    /// </summary>
    public string AmneziaWgStatusLabel =>
        IsAmneziaWgInstalled ? Loc.Get("settings_amneziawg_installed") : Loc.Get("settings_amneziawg_missing");
    /// <summary>
    /// Uses the same key as BrowseLabel. It is a separate property for the AmneziaWG row binding.
    /// </summary>
    public string BrowseAmneziaWgLabel         => Loc.Get("editor_browse");

    // -------------------------------------------------------------------
    // Команды
    // -------------------------------------------------------------------
    /// <summary>
    /// Открывает диалог выбора исполняемого файла TrustTunnel и записывает
    /// выбранный путь в <see cref="BinaryPath"/>.
    /// </summary>
    [RelayCommand]
    private async Task BrowseBinaryPathAsync()
    {
        var window = GetMainWindow();
        // Without a classic desktop lifetime or main window there is no StorageProvider, and the
        // command does nothing.
        if (window is null)
        {
            return;
        }

        var storage = window.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title       = Loc.Get("settings_binary_path"),
            AllowMultiple = false,
        };
        // ConfigureAwait(true) keeps the continuation on the UI thread, because setting BinaryPath
        // raises PropertyChanged for bindings.
        var result = await storage.OpenFilePickerAsync(options).ConfigureAwait(true);
        if (result.Count > 0)
        {
            // TryGetLocalPath returns null for items without a local file-system path. In that
            // case the URI text is stored instead.
            BinaryPath = result[0].TryGetLocalPath() ?? result[0].Path.ToString();
        }
    }

    [RelayCommand]
    private async Task BrowseAmneziaWgBinaryPathAsync()
    {
        var window = GetMainWindow();
        if (window is null)
        {
            return;
        }

        var storage = window.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = AmneziaWgBinaryPathLabel,
            AllowMultiple = false,
        };
        // As above, the continuation stays on the UI thread for the property setter.
        var result = await storage.OpenFilePickerAsync(options).ConfigureAwait(true);
        if (result.Count > 0)
        {
            AmneziaWgBinaryPath = result[0].TryGetLocalPath() ?? result[0].Path.ToString();
        }
    }

    /// <summary>
    /// MainWindow subscribes to this event to open the AmneziaWG installer. With no subscriber,
    /// OpenAmneziaWgInstaller does nothing.
    /// </summary>
    public event Action? NavigateToAmneziaWgInstallerRequested;

    [RelayCommand]
    private void OpenAmneziaWgInstaller() => NavigateToAmneziaWgInstallerRequested?.Invoke();

    /// <summary>
    /// Сохраняет текущие настройки в <see cref="ISettingsService"/>, регистрирует
    /// автозапуск через <see cref="IStartupService.SetAutoStartEnabledAsync"/> и
    /// применяет пути к бинарникам к сервисам подключения.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken ct)
    {
        try
        {
            // With IsBusy set, CanSave returns false and the Save button is disabled until the
            // finally block.
            IsBusy        = true;
            HasError      = false;
            StatusMessage = null;

            // Current is changed in place; only SaveAsync below writes it to disk.
            var settings = _settingsService.Current;
            settings.Theme           = Theme;
            // Derived from Theme: DemonesEngineer gives Dark, and any other value gives Light. OnThemeChanged
            // uses the same mapping.
            settings.ThemeMode       = Theme == AppTheme.DemonesEngineer ? AppThemeMode.Dark : AppThemeMode.Light;
            settings.Language        = NormalizeLanguage(Language);
            settings.UpdatePolicy    = UpdatePolicy;
            settings.MinimizeToTrayOnClose = MinimizeToTrayOnClose;
            settings.AutoStart       = AutoStart;
            settings.AutoConnectOnStartup = AutoConnectOnStartup;
            // A blank path is stored as null, otherwise trimmed. For example, "  C:\tt.exe " is
            // stored as "C:\tt.exe", while the BinaryPath property keeps its untrimmed text.
            settings.BinaryPath      = string.IsNullOrWhiteSpace(BinaryPath) ? null : BinaryPath.Trim();
            settings.ShowTrustTunnelDebugLogs = ShowTrustTunnelDebugLogs;
            settings.AmneziaWgBinaryPath = string.IsNullOrWhiteSpace(AmneziaWgBinaryPath)
                ? null
                : AmneziaWgBinaryPath.Trim();
            // A non-blank AmneziaWG path registers the protocol once with no duplicates. This
            // method only adds the entry and never removes it.
            if (!string.IsNullOrWhiteSpace(settings.AmneziaWgBinaryPath)
                && !settings.InstalledProtocols.Contains(VpnProtocol.AmneziaWG))
            {
                settings.InstalledProtocols.Add(VpnProtocol.AmneziaWG);
            }

            // Сначала вызываем IStartupService — если он бросит, мы не должны
            // записать settings.json с противоречащим состоянием.
            await _startupService.SetAutoStartEnabledAsync(AutoStart, ct).ConfigureAwait(true);

            await _settingsService.SaveAsync(settings, ct).ConfigureAwait(true);

            // Применяем новый путь к бинарнику — последующие подключения
            // сразу будут использовать его.
            _vpnService.BinaryPath = settings.BinaryPath;
            _amneziaWgService.BinaryPath = settings.AmneziaWgBinaryPath;

            HasError = false;
            StatusMessage = SavedLabel;
        }
        catch (Exception ex)
        {
            // Любые проблемы со стороны диска/защиты выводим под форму —
            // пользователь не должен видеть спиннер бесконечно и без обратной связи.
            _logger.LogError(ex, "Failed to save settings");
            HasError      = true;
            // The raw exception text is shown to the user, and HasError marks it as an error.
            StatusMessage = ex.Message;
        }
        finally
        {
            // Runs on success, failure and cancellation. It re-enables SaveCommand through
            // NotifyCanExecuteChangedFor.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Guard для кнопки «Сохранить»: недоступна, пока идёт сохранение.
    /// </summary>
    private bool CanSave() => !IsBusy;

    /// <summary>
    /// Запускает ручную проверку обновлений через <see cref="IUpdateService"/>,
    /// на время проверки блокирует кнопку через <see cref="IsCheckingForUpdates"/>
    /// и показывает результат в <see cref="StatusMessage"/>.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdatesAsync(CancellationToken ct)
    {
        try
        {
            // This also updates CheckUpdatesButtonLabel and disables the command through the
            // generated notifications.
            IsCheckingForUpdates = true;
            HasError             = false;
            StatusMessage        = Loc.Get("settings_update_checking");

            // A null result means no newer version is available.
            UpdateInfo? info = await _updateService.CheckForUpdateAsync(ct).ConfigureAwait(true);

            if (info is null)
            {
                HasError      = false;
                StatusMessage = Loc.Get("settings_update_none");
                return;
            }

            HasError      = false;
            // ToString(3) formats major.minor.build, e.g. 1.4.2. A Version with fewer than three
            // components makes it throw, and the general catch below shows that message.
            StatusMessage = string.Format(Loc.Get("settings_update_found"), info.Version.ToString(3));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so it is never shown as an error. The finally block still
            // clears IsCheckingForUpdates.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Manual update check failed");
            HasError      = true;
            StatusMessage = ex.Message;
        }
        finally
        {
            // Also runs after the early return for "no updates", so the button is always unlocked
            // and its label restored.
            IsCheckingForUpdates = false;
        }
    }

    /// <summary>
    /// Together with IsCheckingForUpdates, this prevents a second check from starting while one is
    /// running.
    /// </summary>
    private bool CanCheckForUpdates() => !IsCheckingForUpdates;

    /// <summary>
    /// Сбрасывает <see cref="StatusMessage"/> при любом переключении настроек:
    /// пользователь снова «начал» с формы и сообщение из прошлой попытки уже
    /// неактуально. Не сбрасывает <see cref="IsBusy"/> — это отдельное состояние.
    /// </summary>
    private void ClearStatus()
    {
        // HasError is only set together with a message, so when the message is null there is
        // nothing to reset.
        if (StatusMessage is null)
        {
            return;
        }

        StatusMessage = null;
        HasError      = false;
    }

    /// <summary>
    /// Уведомляет View, что все локализованные подписи поменялись
    /// и надо перерисовать их.
    /// </summary>
    private void OnLocaleChanged()
    {
        // Every computed label must be listed here. A label left out keeps the old language until
        // something else refreshes it.
        OnPropertyChanged(nameof(SectionInterfaceLabel));
        OnPropertyChanged(nameof(SectionBehaviorLabel));
        OnPropertyChanged(nameof(SectionTrustTunnelLabel));
        OnPropertyChanged(nameof(ThemeLabel));
        OnPropertyChanged(nameof(LanguageLabel));
        OnPropertyChanged(nameof(UpdatePolicyLabel));
        OnPropertyChanged(nameof(CheckUpdatesLabel));
        OnPropertyChanged(nameof(CheckUpdatesButtonLabel));
        OnPropertyChanged(nameof(MinimizeToTrayLabel));
        OnPropertyChanged(nameof(AutoStartLabel));
        OnPropertyChanged(nameof(AutoStartHintLabel));
        OnPropertyChanged(nameof(AutoConnectOnStartupLabel));
        OnPropertyChanged(nameof(AutoConnectOnStartupHintLabel));
        OnPropertyChanged(nameof(BinaryPathLabel));
        OnPropertyChanged(nameof(BinaryPathHintLabel));
        OnPropertyChanged(nameof(ShowTrustTunnelDebugLogsLabel));
        OnPropertyChanged(nameof(ShowTrustTunnelDebugLogsHintLabel));
        OnPropertyChanged(nameof(BrowseLabel));
        OnPropertyChanged(nameof(SaveLabel));
        OnPropertyChanged(nameof(SavedLabel));
        OnPropertyChanged(nameof(OpenInstallerLabel));
        OnPropertyChanged(nameof(OpenInstallerHintLabel));
        OnPropertyChanged(nameof(SectionProtocolsLabel));
        OnPropertyChanged(nameof(AmneziaWgBinaryPathLabel));
        OnPropertyChanged(nameof(AmneziaWgBinaryPathHintLabel));
        OnPropertyChanged(nameof(InstallAmneziaWgLabel));
        OnPropertyChanged(nameof(AmneziaWgStatusLabel));
        OnPropertyChanged(nameof(BrowseAmneziaWgLabel));
    }

    // -------------------------------------------------------------------
    // Live-apply hooks (вызываются автосгенерированными сеттерами
    // CommunityToolkit.Mvvm)
    // -------------------------------------------------------------------
    partial void OnThemeChanged(AppTheme value)
    {
        // During constructor loading the stored theme must not be re-applied.
        if (_suppressLiveApply)
        {
            return;
        }

        AppThemeMode mode = value == AppTheme.DemonesEngineer ? AppThemeMode.Dark : AppThemeMode.Light;
        // Applied immediately; it is persisted only when the user saves.
        _themeService.Apply(mode, value);
        ClearStatus();
    }

    partial void OnLanguageChanged(string value)
    {
        if (_suppressLiveApply)
        {
            return;
        }

        // The service always gets a supported code, but the Language property keeps whatever value
        // was set.
        _localizationService.SetLanguage(NormalizeLanguage(value));
        ClearStatus();
    }

    partial void OnUpdatePolicyChanged(UpdatePolicy value) => ClearStatus();

    partial void OnMinimizeToTrayOnCloseChanged(bool value) => ClearStatus();

    partial void OnAutoStartChanged(bool value) => ClearStatus();

    partial void OnAutoConnectOnStartupChanged(bool value) => ClearStatus();

    partial void OnBinaryPathChanged(string value) => ClearStatus();

    partial void OnShowTrustTunnelDebugLogsChanged(bool value) => ClearStatus();

    partial void OnAmneziaWgBinaryPathChanged(string value)
    {
        // Clearing the path still leaves the status "installed" if the saved protocol list
        // contains AmneziaWG. After a save this reads the list SaveAsync updated.
        IsAmneziaWgInstalled = !string.IsNullOrWhiteSpace(value)
                               || _settingsService.Current.InstalledProtocols.Contains(VpnProtocol.AmneziaWG);
        ClearStatus();
    }

    // -------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------

    /// <summary>
    /// Нормализует код языка к одному из поддерживаемых (ru / en). Любое другое
    /// значение сводится к «ru». Нормализуются различные регистры и пробелы.
    /// </summary>
    private static string NormalizeLanguage(string? code)
    {
        // Null, empty or whitespace input falls back to "ru".
        if (string.IsNullOrWhiteSpace(code))
        {
            return "ru";
        }

        // Trim and lower-case, then match by prefix. For example, " EN-us " gives "en", "ru_RU"
        // gives "ru", and "de" gives "ru".
        string normalized = code.Trim().ToLowerInvariant();
        return normalized switch
        {
            "ru" => "ru",
            "en" => "en",
            _    => normalized.StartsWith("ru", StringComparison.Ordinal) ? "ru"
                  : normalized.StartsWith("en", StringComparison.Ordinal) ? "en"
                  : "ru"
        };
    }

    /// <summary>
    /// Достает главное окно (для вызова <c>StorageProvider.OpenFilePickerAsync</c>).
    /// </summary>
    private static Window? GetMainWindow()
    {
        // Returns null outside a classic desktop lifetime, and MainWindow itself may also be null.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classic)
        {
            return classic.MainWindow;
        }
        return null;
    }

    /// <summary>
    /// Отписывается от <see cref="Loc.LanguageChanged"/>, чтобы VM не удерживалась
    /// статическим событием после закрытия.
    /// </summary>
    public void Dispose()
    {
        // The handler must be removed with the same method it was added with. A lambda would not
        // unsubscribe.
        Loc.LanguageChanged -= OnLocaleChanged;
    }
}
