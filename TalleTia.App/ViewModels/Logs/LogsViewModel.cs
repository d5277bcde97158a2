/*
 * Backs a two-tab log viewer. The application tab holds entries from an in-memory sink: a snapshot
 * first, then live events. The protocol tab holds entries loaded from the log repository for two
 * sources, plus live entries from two service log streams. Each tab keeps an unfiltered source
 * list and a bound ObservableCollection rebuilt from it through a filter predicate, while live
 * entries are appended to both and capped at MaxVisibleEntries. Level changes rebuild at once,
 * search text rebuilds after a debounce, and protocol or date changes query the repository again;
 * every collection change runs on the UI thread.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleTia.App.Services;
using TalleTia.App.ViewModels;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using Microsoft.Extensions.Logging;
using LogLevel = TalleTia.Core.Enums.LogLevel;

namespace TalleTia.App.ViewModels.Logs;

/// <summary>
/// Двухвкладочный просмотр логов: «Приложения» (in-memory снимок + LiveSink) и
/// «Протоколы» (логи из БД + LogStream протоколов).
/// </summary>
public sealed partial class LogsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Delay after the last search keystroke before the bound list is rebuilt.
    /// </summary>
    private const int DebounceMs = 300;
    /// <summary>
    /// Shared cap: the most entries kept in each source list and each bound list, and the row limit
    /// passed to each per-source repository query.
    /// </summary>
    private const int MaxVisibleEntries = 5_000;

    private readonly ILogRepository _logRepository;
    private readonly ITrustTunnelService _vpnService;

    private readonly InMemoryLogSink _appSink;
    private readonly ILogger<LogsViewModel> _logger;
    private readonly IDisposable _logStreamSubscription;
    private readonly IDisposable _amneziaLogStreamSubscription;

    /// <summary>Полный набор записей приложения загруженный из снимка и события.</summary>
    private readonly List<LogEntry> _appLogsSource = new();

    /// <summary>Полный набор записей протоколов подтягивается из БД и подписывается на LogStream.</summary>
    private readonly List<LogEntry> _tunnelLogsSource = new();

    /// <summary>Загруженный отображаемый подсписок для App-таба.</summary>
    [ObservableProperty]
    private ObservableCollection<LogEntry> _appLogs = new();

    /// <summary>Загруженный отображаемый подсписок для Tunnel-таба.</summary>
    [ObservableProperty]
    private ObservableCollection<LogEntry> _trustTunnelLogs = new();

    /// <summary>
    /// Null means any level; otherwise the match is exact, not a minimum, so choosing Warning shows
    /// only Warning entries and hides Error ones.
    /// </summary>
    [ObservableProperty] private LogLevel? _appLevelFilter;
    [ObservableProperty] private string _appSearchText = string.Empty;

    [ObservableProperty] private LogLevel? _tunnelLevelFilter;
    [ObservableProperty] private string _tunnelSearchText = string.Empty;
    /// <summary>
    /// The lower bound is compared as a UTC instant, while the upper bound is widened to the end of
    /// its calendar day, both in the query and in PassesTunnelFilters.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _tunnelDateFrom;
    [ObservableProperty] private DateTimeOffset? _tunnelDateTo;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TunnelLogsTitle))]
    private VpnProtocol? _tunnelProtocolFilter;

    [ObservableProperty] private bool _isAutoScrollEnabled = true;
    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// One token source per tab, replaced on every keystroke so that only the latest pending
    /// rebuild can complete.
    /// </summary>
    private CancellationTokenSource? _appDebounceCts;
    private CancellationTokenSource? _tunnelDebounceCts;

    /// <summary>
    /// The leading null is the "any level" choice; PassesAppFilters and PassesTunnelFilters skip
    /// the level check when the filter is null.
    /// </summary>
    public IReadOnlyList<LogLevel?> AvailableLevels { get; } =
    [
        null,
        LogLevel.Debug,
        LogLevel.Info,
        LogLevel.Warning,
        LogLevel.Error
    ];

    public IReadOnlyList<VpnProtocol?> AvailableProtocolFilters { get; } =
    [
        null,
        VpnProtocol.TrustTunnel,
        VpnProtocol.AmneziaWG
    ];

    public LogsViewModel(
        ILogRepository logRepository,
        ITrustTunnelService vpnService,
        IAmneziaWgService amneziaWgService,
        InMemoryLogSink appSink,
        ILogger<LogsViewModel> logger)
    {
        _logRepository = logRepository;
        _vpnService = vpnService;
        _appSink = appSink;
        _logger = logger;

        Header = Loc.Get("nav_logs");
        HeaderKey = "nav_logs";

        // The snapshot supplies the history; entries raised later reach the list through
        // OnAppEntryAdded.
        _appLogsSource.AddRange(_appSink.Snapshot());

        _appSink.EntryAdded += OnAppEntryAdded;
        RebuildAppLogs();

        // The stream handler posts to the UI thread because OnTunnelEntryAdded changes a bound
        // collection and does not switch threads itself.
        _logStreamSubscription = _vpnService.LogStream.Subscribe(entry =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OnTunnelEntryAdded(entry));
        });
        _amneziaLogStreamSubscription = amneziaWgService.LogStream.Subscribe(entry =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OnTunnelEntryAdded(entry));
        });

        Loc.LanguageChanged += OnLanguageChanged;

        // Started without awaiting; ReloadTunnelAsync catches and logs its own failures, and
        // ReloadAsync resets IsLoading in its finally block.
        _ = ReloadAsync();
    }

    public string ClearLabel => Loc.Get("logs_clear");
    public string ExportTxtLabel => Loc.Get("logs_export_txt");
    public string ExportCsvLabel => Loc.Get("logs_export_csv");
    public string SearchPlaceholder => Loc.Get("logs_search_placeholder");
    public string ProtocolFilterLabel => Loc.Get("logs_protocol_filter");
    public string LevelFilterLabel => Loc.Get("logs_level_filter");
    public string DateFromLabel => Loc.Get("logs_date_from");
    public string DateToLabel => Loc.Get("logs_date_to");
    public string AutoScrollLabel => Loc.Get("logs_autoscroll");
    public string RefreshLabel => Loc.Get("configs_refresh");
    public string TabAppLogs => Loc.Get("logs_tab_app");
    public string TabTunnelLogs => Loc.Get("logs_tab_protocol");
    public string AnyLevelLabel => Loc.Get("logs_any_level");
    /// <summary>
    /// Raised again whenever TunnelProtocolFilter changes, through the NotifyPropertyChangedFor
    /// attribute on that field.
    /// </summary>
    public string TunnelLogsTitle => TunnelProtocolFilter switch
    {
        VpnProtocol.TrustTunnel => "TrustTunnel",
        VpnProtocol.AmneziaWG => "AmneziaWG",
        _ => Loc.Get("logs_tab_protocol_all"),
    };

    [RelayCommand]
    private Task RefreshAsync() => ReloadAsync();

    [RelayCommand]
    private void ClearAppLogs()
    {
        _appLogsSource.Clear();
        // A new collection is assigned rather than the old one cleared, the same way the rebuild
        // methods replace it.
        AppLogs = new ObservableCollection<LogEntry>();
    }

    [RelayCommand]
    private async Task ClearTunnelLogsAsync()
    {
        try
        {
            // Both protocol sources are cleared. A failure is only logged, and the in-memory lists
            // below are cleared anyway, so the view empties even if the rows stay in the database.
            await _logRepository.DeleteAllAsync("TrustTunnel").ConfigureAwait(true);
            await _logRepository.DeleteAllAsync("AmneziaWG").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear protocol logs in DB");
        }

        _tunnelLogsSource.Clear();
        TrustTunnelLogs = new ObservableCollection<LogEntry>();
    }

    [RelayCommand]
    private Task ExportAppLogsAsync() => ExportLogsAsync(_appLogsSource, "app-logs", csv: false);

    [RelayCommand]
    private Task ExportTunnelLogsTxtAsync() => ExportLogsAsync(_tunnelLogsSource, "protocol-logs", csv: false);

    [RelayCommand]
    private Task ExportTunnelLogsCsvAsync() => ExportLogsAsync(_tunnelLogsSource, "trusttunnel-logs", csv: true);

    private async Task ReloadAsync()
    {
        IsLoading = true;
        try
        {
            await ReloadTunnelAsync().ConfigureAwait(true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ReloadTunnelAsync()
    {
        try
        {
            // With no protocol filter, both sources are queried and merged.
            var sources = TunnelProtocolFilter switch
            {
                VpnProtocol.TrustTunnel => ["TrustTunnel"],
                VpnProtocol.AmneziaWG => ["AmneziaWG"],
                _ => new[] { "TrustTunnel", "AmneziaWG" }
            };

            var allEntries = new List<LogEntry>();
            foreach (var source in sources)
            {
                // Level and search are left null here and applied locally by PassesTunnelFilters,
                // so changing them needs no new query.
                var entries = await _logRepository.GetBySourceAsync(
                    source: source,
                    from: TunnelDateFrom?.UtcDateTime,
                    to: TunnelDateTo?.Date.AddDays(1).AddTicks(-1),
                    minimumLevel: null,
                    searchText: null,
                    limit: MaxVisibleEntries).ConfigureAwait(true);
                allEntries.AddRange(entries);
            }

            _tunnelLogsSource.Clear();
            // Each source comes back separately, so sorting by Timestamp interleaves the two
            // sources in time order.
            _tunnelLogsSource.AddRange(allEntries.OrderBy(e => e.Timestamp));
            RebuildTunnelLogs();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load protocol logs from DB");
        }
    }

    private void OnAppEntryAdded(LogEntry entry)
    {
        // The sink may raise EntryAdded from any thread, so all list changes are posted to the UI
        // thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _appLogsSource.Add(entry);
            TrimSource(_appLogsSource);
            if (PassesAppFilters(entry)) AppLogs.Add(entry);
            // The bound list keeps to the same cap as its source.
            while (AppLogs.Count > MaxVisibleEntries) AppLogs.RemoveAt(0);
        });
    }

    private void OnTunnelEntryAdded(LogEntry entry)
    {
        _tunnelLogsSource.Add(entry);
        TrimSource(_tunnelLogsSource);
        // Already running on the UI thread, since the constructor's stream handlers post this call
        // there.
        if (PassesTunnelFilters(entry)) TrustTunnelLogs.Add(entry);
        while (TrustTunnelLogs.Count > MaxVisibleEntries) TrustTunnelLogs.RemoveAt(0);
    }

    private static void TrimSource<T>(List<T> list)
    {
        // Drops the oldest entries from the front: with 5,003 entries, overflow is 3 and indexes 0
        // to 2 are removed, which leaves 5,000.
        if (list.Count <= MaxVisibleEntries) return;
        var overflow = list.Count - MaxVisibleEntries;
        list.RemoveRange(0, overflow);
    }

    private bool PassesAppFilters(LogEntry entry)
    {
        if (AppLevelFilter is { } lvl && entry.Level != lvl) return false;
        if (!string.IsNullOrWhiteSpace(AppSearchText)
            && !entry.Message.Contains(AppSearchText, StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    private bool PassesTunnelFilters(LogEntry entry)
    {
        // The protocol check matters for live entries, which arrive from both streams whatever the
        // filter; queried rows are already limited by source.
        if (TunnelProtocolFilter is { } protocol && entry.Protocol != protocol) return false;
        if (TunnelLevelFilter is { } lvl && entry.Level != lvl) return false;
        // Dates are checked here too, as the query checks them, because live entries arrive
        // whatever the range.
        if (TunnelDateFrom is { } from && entry.Timestamp < from.UtcDateTime) return false;
        if (TunnelDateTo is { } to && entry.Timestamp > to.Date.AddDays(1).AddTicks(-1)) return false;
        if (!string.IsNullOrWhiteSpace(TunnelSearchText)
            && !entry.Message.Contains(TunnelSearchText, StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    private void RebuildAppLogs()
    {
        // The whole source is filtered again and a new collection is assigned, so the view picks
        // up the list through the property change.
        AppLogs = new ObservableCollection<LogEntry>(_appLogsSource.Where(PassesAppFilters));
    }

    private void RebuildTunnelLogs()
    {
        TrustTunnelLogs = new ObservableCollection<LogEntry>(_tunnelLogsSource.Where(PassesTunnelFilters));
    }

    partial void OnAppLevelFilterChanged(LogLevel? value) => RebuildAppLogs();
    partial void OnAppSearchTextChanged(string value) => DebounceAppRebuild();

    partial void OnTunnelLevelFilterChanged(LogLevel? value) => RebuildTunnelLogs();
    partial void OnTunnelSearchTextChanged(string value) => DebounceTunnelRebuild();

    /// <summary>
    /// Date and protocol bound the repository query itself, so they reload from the database
    /// instead of only filtering again; the returned task is not awaited.
    /// </summary>
    partial void OnTunnelDateFromChanged(DateTimeOffset? value) => ReloadTunnelAsync();
    partial void OnTunnelDateToChanged(DateTimeOffset? value) => ReloadTunnelAsync();

    partial void OnTunnelProtocolFilterChanged(VpnProtocol? value) => ReloadTunnelAsync();

    private void DebounceAppRebuild()
    {
        // Cancelling the previous token stops its pending delay. For example, three keystrokes 100
        // ms apart cancel the first two waits, and only one rebuild runs, 300 ms after the last
        // key.
        _appDebounceCts?.Cancel();
        _appDebounceCts?.Dispose();
        _appDebounceCts = new CancellationTokenSource();
        var token = _appDebounceCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DebounceMs, token).ConfigureAwait(false);
                // The delay continues on a pool thread because of ConfigureAwait(false), so the
                // rebuild is marshalled back to the UI thread.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(RebuildAppLogs);
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    private void DebounceTunnelRebuild()
    {
        // Same debounce pattern as DebounceAppRebuild, applied to the protocol tab's search text.
        _tunnelDebounceCts?.Cancel();
        _tunnelDebounceCts?.Dispose();
        _tunnelDebounceCts = new CancellationTokenSource();
        var token = _tunnelDebounceCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DebounceMs, token).ConfigureAwait(false);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(RebuildTunnelLogs);
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    /// <summary>Сохраняет полный (не фильтрованный) список — пользователь может экспортировать всё.</summary>
    private async Task ExportLogsAsync(List<LogEntry> source, string suggestedName, bool csv)
    {
        var ext = csv ? "csv" : "txt";
        var path = await PickSaveFileAsync(suggestedName, ext).ConfigureAwait(true);
        // Null means the dialog was cancelled, no desktop main window exists, or the chosen file
        // has no local path.
        if (path is null) return;

        try
        {
            var sb = new StringBuilder();
            if (csv)
            {
                // CSV gets a header row; the text format has none.
                sb.AppendLine("Timestamp,Level,Source,Message");
            }
            foreach (var e in source)
            {
                if (csv)
                {
                    // "O" writes the round-trip ISO 8601 form, so timestamps keep full precision
                    // and their offset or kind marker.
                    sb.Append(e.Timestamp.ToString("O")).Append(',');
                    sb.Append(e.Level).Append(',');
                    // Level is written bare, while Source and Message are quoted by Escape,
                    // because they may contain commas, quotes or line breaks.
                    sb.Append(Escape(e.Source)).Append(',');
                    sb.Append(Escape(e.Message)).AppendLine();
                }
                else
                {
                    // Text lines take the form [timestamp] [Level] Source | Message, with no
                    // escaping.
                    sb.Append('[').Append(e.Timestamp.ToString("O")).Append("] [");
                    sb.Append(e.Level).Append("] ");
                    sb.Append(e.Source).Append(" | ");
                    sb.Append(e.Message).AppendLine();
                }
            }
            // The whole file is built in memory and written in one call, replacing any existing
            // file; failures are logged and not rethrown.
            await File.WriteAllTextAsync(path, sb.ToString()).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Export logs failed");
        }
    }

    private static string Escape(string? value)
    {
        // Null or empty gives an empty quoted field. Otherwise inner quotes are doubled and the
        // value is wrapped, so a"b becomes "a""b".
        if (string.IsNullOrEmpty(value)) return "\"\"";
        var escaped = value.Replace("\"", "\"\"");
        return $"\"{escaped}\"";
    }

    internal static async Task<string?> PickSaveFileAsync(string suggestedName, string ext)
    {
        // A save dialog needs a desktop lifetime that has a main window; in any other case the
        // method returns null.
        if (Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            return null;

        // The suggested name takes a local-time suffix, so app-logs becomes
        // app-logs-yyyyMMdd-HHmmss.txt, and the filter allows only the chosen extension.
        var options = new FilePickerSaveOptions
        {
            SuggestedFileName = $"{suggestedName}-{DateTime.Now:yyyyMMdd-HHmmss}.{ext}",
            DefaultExtension = ext,
            FileTypeChoices = new[]
            {
                new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = new[] { "*." + ext } }
            }
        };

        var file = await window.StorageProvider.SaveFilePickerAsync(options).ConfigureAwait(true);
        // Returns null if the user cancels or if the picked storage item has no local file path.
        return file?.TryGetLocalPath();
    }

    private void OnLanguageChanged()
    {
        // The labels read Loc.Get each time they are accessed, so raising PropertyChanged makes
        // the bindings fetch text in the new language.
        OnPropertyChanged(nameof(ClearLabel));
        OnPropertyChanged(nameof(ExportTxtLabel));
        OnPropertyChanged(nameof(ExportCsvLabel));
        OnPropertyChanged(nameof(SearchPlaceholder));
        OnPropertyChanged(nameof(ProtocolFilterLabel));
        OnPropertyChanged(nameof(LevelFilterLabel));
        OnPropertyChanged(nameof(DateFromLabel));
        OnPropertyChanged(nameof(DateToLabel));
        OnPropertyChanged(nameof(AutoScrollLabel));
        OnPropertyChanged(nameof(RefreshLabel));
        OnPropertyChanged(nameof(TabAppLogs));
        OnPropertyChanged(nameof(TabTunnelLogs));
        OnPropertyChanged(nameof(AnyLevelLabel));
    }

    public void Dispose()
    {
        // Detaching here stops the sink, the streams and the localizer from calling into this
        // instance after disposal.
        _appSink.EntryAdded -= OnAppEntryAdded;
        _logStreamSubscription.Dispose();
        _amneziaLogStreamSubscription?.Dispose();
        // Cancelling any pending debounce stops a rebuild from running after disposal.
        _appDebounceCts?.Cancel();
        _tunnelDebounceCts?.Cancel();
        Loc.LanguageChanged -= OnLanguageChanged;
    }
}
