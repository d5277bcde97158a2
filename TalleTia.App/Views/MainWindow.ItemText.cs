using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using TalleTia.App.ViewModels;

namespace TalleTia.App.Views;

/// <summary>
/// Ventana principal de AlvaVik VPN.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Crea el texto de un elemento enlazado a su nombre, recortado con puntos suspensivos.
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
