/*
 * Base for view models whose header text comes from a localization key and is looked up again
 * whenever the language changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TalleTia.App.Services;

namespace TalleTia.App.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public Header property with change notification from this field.
    /// </summary>
    [ObservableProperty]
    private string _header = "";
    
    private string? _headerKey;
    public string? HeaderKey 
    { 
        get => _headerKey;
        protected init 
        {
            _headerKey = value;
            if (value != null)
            {
                Header = Loc.Get(value);
                // Subscribes only when a key is given, so a null key leaves Header empty.
                Loc.LanguageChanged += OnLanguageChanged;
            }
        }
    }
    
    private void OnLanguageChanged()
    {
        // Repeats the lookup so bound views update to the new language.
        if (_headerKey != null)
        {
            Header = Loc.Get(_headerKey);
        }
    }
}
