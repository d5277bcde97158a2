using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleTia.App.ViewModels.Dashboard;

/// <summary>
/// A subscription row on the Dashboard; its counts and status change after a refresh.
/// </summary>
public sealed partial class SubscriptionItem : ObservableObject
{
    public SubscriptionItem(string id) => Id = id;

    public string Id { get; }

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _url = "";
    [ObservableProperty] private int _importedProfilesCount;
    [ObservableProperty] private int _unsupportedProfilesCount;
    [ObservableProperty] private int _invalidProfilesCount;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isHealthy;
    [ObservableProperty] private bool _isRefreshing;
}
