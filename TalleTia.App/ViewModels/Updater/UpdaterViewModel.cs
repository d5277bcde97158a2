/*
 * Drives the update prompt. It listens for the update service's UpdateAvailable event, moves each
 * offered update onto the Avalonia UI thread as PendingUpdate, and exposes version text, a
 * changelog reworked for the dialog, localized labels and download progress. The install, dismiss
 * and skip commands share one CanExecute rule: an update must be pending and no install may be
 * running. Dispose detaches the handler from the service.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using TalleTia.App.Services;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.ViewModels.Updater;

public sealed partial class UpdaterViewModel : ObservableObject, IDisposable
{
    private readonly IUpdateService _updateService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<UpdaterViewModel> _logger;

    public event EventHandler<UpdateInfo>? PendingUpdateChanged;

    /// <summary>
    /// Each change re-raises the derived version and changelog properties and re-evaluates all
    /// three commands, so the dialog's buttons follow the pending update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingUpdate))]
    [NotifyPropertyChangedFor(nameof(NewVersionText))]
    [NotifyPropertyChangedFor(nameof(ChangelogText))]
    [NotifyPropertyChangedFor(nameof(DisplayChangelogText))]
    [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
    [NotifyCanExecuteChangedFor(nameof(DismissUpdateCommand))]
    [NotifyCanExecuteChangedFor(nameof(SkipVersionCommand))]
    private UpdateInfo? _pendingUpdate;

    /// <summary>
    /// Toggled around a download so the commands are disabled while an install runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
    [NotifyCanExecuteChangedFor(nameof(DismissUpdateCommand))]
    [NotifyCanExecuteChangedFor(nameof(SkipVersionCommand))]
    private bool _isInstalling;

    /// <summary>
    /// A value whose ProgressPercent is null makes the bar indeterminate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProgressIndeterminate))]
    private DownloadProgress? _progress;

    [ObservableProperty]
    private string? _errorMessage;

    public UpdaterViewModel(IUpdateService updateService, ISettingsService settingsService, ILogger<UpdaterViewModel> logger)
    {
        _updateService = updateService;
        _settingsService = settingsService;
        _logger = logger;
        // The subscription lasts until Dispose removes it.
        _updateService.UpdateAvailable += OnUpdateAvailable;
    }

    public bool HasPendingUpdate => PendingUpdate is not null;
    public string CurrentVersionText => (Assembly.GetEntryAssembly()?.GetName().Version
        ?? Assembly.GetExecutingAssembly().GetName().Version
        ?? new Version(0, 0, 0)).ToString(3);
    public string NewVersionText => PendingUpdate?.Version.ToString(3) ?? string.Empty;
    public string ChangelogText
    {
        get
        {
            // A whitespace-only changelog counts as empty and falls back to the localized
            // placeholder.
            if (!string.IsNullOrWhiteSpace(PendingUpdate?.ChangelogMarkdown))
            {
                return PendingUpdate.ChangelogMarkdown;
            }

            return Loc.Get("update_changelog_empty");
        }
    }
    public string DisplayChangelogText => NormalizeChangelogForDialog(ChangelogText);
    public bool IsProgressIndeterminate => Progress?.ProgressPercent is null;
    public string EyebrowLabel => Loc.Get("update_eyebrow");
    public string TitleLabel => Loc.Get("update_title");
    public string CurrentVersionLabel => Loc.Get("update_current_version");
    public string NewVersionLabel => Loc.Get("update_new_version");
    public string ChangelogLabel => Loc.Get("update_changelog");
    public string InstallNowLabel => Loc.Get("update_install_now");
    public string RemindLaterLabel => Loc.Get("update_remind_later");
    public string SkipVersionLabel => Loc.Get("update_skip_version");
    public string InstallingLabel => Loc.Get("update_installing");
    public string DownloadedLabel => Loc.Get("update_downloaded");
    public string TotalLabel => Loc.Get("update_total");
    public string SpeedLabel => Loc.Get("update_speed");

    [RelayCommand(CanExecute = nameof(CanInstallOrDismiss))]
    private async Task InstallUpdateAsync(CancellationToken ct)
    {
        if (PendingUpdate is null) return;
        ErrorMessage = null;
        IsInstalling = true;
        // Set a non-null Progress immediately so the UI switches from the
        // "Skip version" button to the progress bar without waiting for
        // the first DownloadProgress tick from the update service.
        Progress = new DownloadProgress(0, PendingUpdate.AssetSize, 0);
        try
        {
            // Each report is posted to the UI thread so Progress and its change notifications are
            // only set there.
            var progress = new Progress<DownloadProgress>(p => Dispatcher.UIThread.Post(() => Progress = p));
            // ConfigureAwait(true) resumes on the captured context, so the property assignments
            // below run on the UI thread.
            await _updateService.DownloadAndInstallAsync(PendingUpdate, progress, ct).ConfigureAwait(true);
            // Only a successful install clears the update; after a cancel or error the prompt
            // stays open and the install command becomes available again.
            PendingUpdate = null;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Update download cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to install update");
            // The exception text is shown directly in the dialog.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Re-enables the commands; Progress keeps its last reported value.
            IsInstalling = false;
        }
    }
    [RelayCommand(CanExecute = nameof(CanInstallOrDismiss))]
    private void DismissUpdate() => PendingUpdate = null;

    [RelayCommand(CanExecute = nameof(CanInstallOrDismiss))]
    private async Task SkipVersionAsync(CancellationToken ct)
    {
        if (PendingUpdate is null) return;
        try
        {
            var settings = _settingsService.Current;
            // Stores the full Version string, not the three-part display text from NewVersionText.
            settings.SkippedUpdateVersion = PendingUpdate.Version.ToString();
            await _settingsService.SaveAsync(settings, ct).ConfigureAwait(true);
            _logger.LogInformation("User skipped version {Version}", PendingUpdate.Version);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the finally block still closes the prompt, so the
            // version may be offered again on a later check.
            _logger.LogWarning(ex, "Failed to persist SkippedUpdateVersion");
        }
        finally { PendingUpdate = null; }
    }
    private bool CanInstallOrDismiss() => PendingUpdate is not null && !IsInstalling;

    /// <summary>
    /// Headings are demoted two levels ("# Fixes" becomes "### Fixes", "## Notes" becomes "####
    /// Notes"), and a line fully wrapped in _ or * loses one wrapping character per side ("_Beta_"
    /// becomes "Beta", "**Bold**" becomes "*Bold*"). A rule made only of those characters ("***",
    /// "___") is kept as it is.
    /// </summary>
    private static string NormalizeChangelogForDialog(string markdown)
    {
        // Release notes are compact enough in chat/email views, but constrained
        // dialogs need a larger reading scale. Avalonia.Markdown does not expose
        // a CSS-like scale, so make the source markdown heading-driven locally.
        var normalized = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        // Line endings were unified above, so splitting on '\n' alone handles CRLF, CR and LF
        // input.
        var lines = normalized.Split('\n');
        var output = new List<string>(lines.Length);

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Tests the trimmed line; "#Fixes" (no space) and "### Deep" do not match either
            // heading rule and fall through unchanged.
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                output.Add("### " + line[2..].Trim());
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                output.Add("#### " + line[3..].Trim());
            }
            else if (line.Length > 2 && ((line[0] == '_' && line[^1] == '_') || (line[0] == '*' && line[^1] == '*'))
                     && line.Trim(line[0], ' ').Length > 0)
            {
                // The line was checked above to be longer than two characters and not made only of
                // the wrapping character and spaces, so "***" never reaches here.
                output.Add(line[1..^1]);
            }
            else
            {
                // Unmatched lines keep their original text, including indentation, so nested lists
                // and code blocks keep their layout.
                output.Add(rawLine);
            }
        }

        // Rejoined with the platform newline; leading and trailing blank lines are trimmed away.
        return string.Join(Environment.NewLine, output).Trim();
    }

    private void OnUpdateAvailable(object? sender, UpdateInfo info)
    {
        // The event may arrive on any thread, so the assignment and notification are posted to the
        // UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            // Assign Update BEFORE raising the event so subscribers read
            // PendingUpdate and get the NEW value.
            PendingUpdate = info;

            try
            {
                // A throwing subscriber is caught and logged so it cannot escape the dispatcher
                // callback; PendingUpdate is already set by then.
                PendingUpdateChanged?.Invoke(this, info);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PendingUpdateChanged subscriber threw");
            }
        });
    }

    public void Dispose() => _updateService.UpdateAvailable -= OnUpdateAvailable;
}
