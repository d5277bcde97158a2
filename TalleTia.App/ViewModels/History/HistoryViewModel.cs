using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleTia.App.Converters;
using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.ViewModels.History;

/// <summary>
/// Past connection sessions and app events, newest first.
/// </summary>
public sealed partial class HistoryViewModel : ViewModelBase
{
    private readonly ISessionRepository _sessionRepository;
    private readonly IEventRepository _eventRepository;
    private readonly ILogger<HistoryViewModel> _logger;

    [ObservableProperty] private ObservableCollection<HistorySessionRow> _sessions = [];
    [ObservableProperty] private ObservableCollection<HistoryEventRow> _events = [];
    [ObservableProperty] private bool _isLoading;

    public HistoryViewModel(ISessionRepository sessionRepository, IEventRepository eventRepository, ILogger<HistoryViewModel> logger)
    {
        _sessionRepository = sessionRepository;
        _eventRepository = eventRepository;
        _logger = logger;
        HeaderKey = "nav_history";
        // Sessions and events are read by HistoryView each time the page is shown.
        Loc.LanguageChanged += OnLanguageChanged;
    }

    public bool HasNoSessions => Sessions.Count == 0;
    public string SessionsLabel => Loc.Get("history_sessions");
    public string EventsLabel => Loc.Get("history_events");
    public string EmptyLabel => Loc.Get("history_empty");
    public string RefreshLabel => Loc.Get("configs_refresh");

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // Both repositories already sort newest first.
            var sessions = await _sessionRepository.GetAllAsync().ConfigureAwait(false);
            var events = await _eventRepository.GetAllAsync().ConfigureAwait(false);
            // ConfigureAwait(false) lets the awaits above finish on a pool thread, so the bound
            // collections are replaced on the UI thread here.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Whole collections are swapped rather than edited, so each refresh raises one
                // change per collection instead of one per row.
                Sessions = new ObservableCollection<HistorySessionRow>(sessions.Select(HistorySessionRow.From));
                Events = new ObservableCollection<HistoryEventRow>(events.Select(HistoryEventRow.From));
                // HasNoSessions is computed from Sessions and the generated setter does not
                // announce it, so it is raised by hand.
                OnPropertyChanged(nameof(HasNoSessions));
            });
        }
        catch (Exception ex)
        {
            // On failure the rows from the last successful load stay in place.
            _logger.LogWarning(ex, "Не удалось загрузить историю");
        }
        finally
        {
            // Runs after success and failure alike, again on the UI thread, so a failed load does
            // not leave IsLoading true.
            await Dispatcher.UIThread.InvokeAsync(() => IsLoading = false);
        }
    }

    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(SessionsLabel));
        OnPropertyChanged(nameof(EventsLabel));
        OnPropertyChanged(nameof(EmptyLabel));
        OnPropertyChanged(nameof(RefreshLabel));
        // Status texts are fixed into the rows when they are built.
        _ = RefreshAsync();
    }
}

public sealed record HistorySessionRow(
    string ConfigName,
    string StartedText,
    string DurationText,
    string UploadedText,
    string DownloadedText,
    SessionStatus Status,
    string StatusText,
    string? ErrorMessage)
{
    /// <summary>
    /// A blank or whitespace-only message counts as no error.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Times use a fixed invariant pattern whatever the UI language, while byte sizes follow the
    /// current culture. A session with no EndedAt shows a dash for its duration, and any status
    /// other than Success or Error is shown as interrupted.
    /// </summary>
    public static HistorySessionRow From(ConnectionSession s) => new(
        s.ConfigName,
        s.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        s.EndedAt is { } ended ? (ended - s.StartedAt).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) : "—",
        BytesToHumanReadableConverter.Format(s.BytesUploaded, CultureInfo.CurrentCulture),
        BytesToHumanReadableConverter.Format(s.BytesDownloaded, CultureInfo.CurrentCulture),
        s.Status,
        Loc.Get(s.Status switch
        {
            SessionStatus.Success => "history_status_success",
            SessionStatus.Error => "history_status_error",
            _ => "history_status_interrupted",
        }),
        s.ErrorMessage);
}

public sealed record HistoryEventRow(string TimeText, AppEventType Type, string Summary)
{
    public static HistoryEventRow From(AppEvent e) => new(
        e.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), e.Type, e.Summary);
}
