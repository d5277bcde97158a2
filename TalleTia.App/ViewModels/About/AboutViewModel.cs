/*
 * Shows the program name and version plus the versions reported by the two VPN client services.
 * The constructor subscribes to language changes and starts a refresh without awaiting it.
 * RefreshAsync queries both services one after the other and posts the texts to the UI thread,
 * using the localized not-installed text when a service reports null. A language change re-raises
 * the labels and refreshes again so that fallback text follows the language.
 */
using System.Reflection;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleTia.App.Services;
using TalleTia.Core.Interfaces;

namespace TalleTia.App.ViewModels.About;

/// <summary>
/// The program's name and version and the versions of the installed clients.
/// </summary>
public sealed partial class AboutViewModel : ViewModelBase
{
    private readonly ITrustTunnelService _trustTunnelService;
    private readonly IAmneziaWgService _amneziaWgService;

    /// <summary>
    /// Empty until the first refresh finishes.
    /// </summary>
    [ObservableProperty] private string _trustTunnelVersionText = "";
    [ObservableProperty] private string _amneziaWgVersionText = "";

    public AboutViewModel(ITrustTunnelService trustTunnelService, IAmneziaWgService amneziaWgService)
    {
        _trustTunnelService = trustTunnelService;
        _amneziaWgService = amneziaWgService;
        HeaderKey = "nav_about";
        Loc.LanguageChanged += OnLanguageChanged;
        // Not awaited, so the constructor returns before the versions are known.
        _ = RefreshAsync();
    }

    public string ProductName => "AlvaVik VPN";
    /// <summary>Same version as UpdaterViewModel.CurrentVersionText.</summary>
    public string AppVersionText => (Assembly.GetEntryAssembly()?.GetName().Version
        ?? Assembly.GetExecutingAssembly().GetName().Version
        ?? new Version(0, 0, 0)).ToString(3);
    /// <summary>
    /// Read from Loc on every get, so OnLanguageChanged has to raise change notifications for them.
    /// </summary>
    public string AppVersionLabel => Loc.Get("about_app_version");
    public string TrustTunnelVersionLabel => Loc.Get("about_trusttunnel_version");
    public string AmneziaWgVersionLabel => Loc.Get("about_amneziawg_version");
    public string RefreshLabel => Loc.Get("configs_refresh");

    /// <summary>
    /// The toolkit generates RefreshCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // ConfigureAwait(false) lets the continuations run off the UI thread, which is why the
        // property writes go through the dispatcher.
        var trustTunnel = await _trustTunnelService.GetBinaryVersionAsync().ConfigureAwait(false);
        var amneziaWg = await _amneziaWgService.GetBinaryVersionAsync().ConfigureAwait(false);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A null version means the client is not installed.
            TrustTunnelVersionText = trustTunnel ?? Loc.Get("about_not_installed");
            AmneziaWgVersionText = amneziaWg ?? Loc.Get("about_not_installed");
        });
    }

    private void OnLanguageChanged()
    {
        // ProductName and AppVersionText do not depend on the language, so they are not re-raised.
        OnPropertyChanged(nameof(AppVersionLabel));
        OnPropertyChanged(nameof(TrustTunnelVersionLabel));
        OnPropertyChanged(nameof(AmneziaWgVersionLabel));
        OnPropertyChanged(nameof(RefreshLabel));
        // Refreshes again because a not-installed text was localized at the previous refresh.
        _ = RefreshAsync();
    }
}
