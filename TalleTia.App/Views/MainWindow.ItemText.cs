using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using TalleTia.App.ViewModels;

namespace TalleTia.App.Views;

/// <summary>
/// Main window of AlvaVik VPN.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds an item's text, bound to its DisplayName and trimmed with an ellipsis.
    /// </summary>
    private static TextBlock BuildTrimmedItemText()
    {
        // Ellipsis appears only when the parent limits the width.
        var textBlock = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // "DisplayName" resolves against the item's DataContext; without such a property the text
        // stays empty.
        textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return textBlock;
    }
}
