/*
 * Category records for geo selection lists, where only the pick item notifies changes.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleTia.App.ViewModels.Configs;

public sealed partial class GeoCategoryPickItem : ObservableObject
{
    public string Category { get; init; } = "";
    /// <summary>
    /// The toolkit generates an IsChecked property that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
}

public sealed class GeoSiteSelectionItem
{
    public string Category { get; init; } = "";
}
