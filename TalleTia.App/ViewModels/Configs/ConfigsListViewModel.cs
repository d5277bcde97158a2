namespace TalleTia.App.ViewModels.Configs;

/// <summary>
/// Exposed as MainWindowViewModel.ConfigsList; profiles are listed on the Dashboard.
/// </summary>
public sealed class ConfigsListViewModel : ViewModelBase
{
}
