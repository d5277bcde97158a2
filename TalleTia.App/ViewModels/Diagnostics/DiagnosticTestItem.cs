using CommunityToolkit.Mvvm.ComponentModel;
using TalleTia.App.Services;
using TalleTia.Core.Enums;

namespace TalleTia.App.ViewModels.Diagnostics;

/// <summary>
/// Represents a single diagnostic test with its current state and result.
/// </summary>
public sealed partial class DiagnosticTestItem : ObservableObject
{
    public string NameKey { get; }

    public string DescriptionKey { get; }

    /// <summary>
    /// Keys rather than texts are kept so Name and Description follow the current language.
    /// </summary>
    public DiagnosticTestItem(string nameKey, string descriptionKey)
    {
        NameKey = nameKey;
        DescriptionKey = descriptionKey;
    }

    public string Name => Loc.Get(NameKey);

    public string Description => Loc.Get(DescriptionKey);

    /// <summary>
    /// Resets the test item back to its initial state.
    /// </summary>
    public void Reset()
    {
        Status = DiagnosticTestStatus.Pending;
        Duration = null;
        RawOutput = null;
        Recommendation = null;
    }

    /// <summary>
    /// Name and Description are computed, so bindings refresh only when this is called after a
    /// language change.
    /// </summary>
    public void NotifyLocalizedChanged()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
    }

    [ObservableProperty]
    private DiagnosticTestStatus _status;

    [ObservableProperty]
    private TimeSpan? _duration;

    [ObservableProperty]
    private string? _rawOutput;

    [ObservableProperty]
    private string? _recommendation;
}
