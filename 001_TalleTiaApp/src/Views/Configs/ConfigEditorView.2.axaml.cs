using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace TalleTia.App.Views.Configs;

public partial class ConfigEditorView : UserControl
{
    private const string MonospaceFonts = "Consolas,Menlo,monospace";

    /// <summary>
    /// Each call builds a new row, so no control is shared between items.
    /// </summary>
    public static readonly IDataTemplate GeoIpRuleTemplate =
        new FuncDataTemplate<object>((_, _) => BuildGeoIpRuleRow());

    public ConfigEditorView()
    {
        InitializeComponent();
    }

    private static Control BuildGeoIpRuleRow()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        // Bound through resource observables so a theme change restyles rows that already exist.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("NavPaneBackground"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("DividerBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
        };
        border.Child = grid;

        // Same Color as the tag text at 0.18 opacity, so the badge is a faint tint behind
        // full-strength text.
        var tagBrush = new SolidColorBrush { Opacity = 0.18 };
        tagBrush.Bind(SolidColorBrush.ColorProperty, new Binding("Color"));

        var tag = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = tagBrush
        };
        Grid.SetColumn(tag, 0);

        var tagText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily(MonospaceFonts)
        };
        tagText.Bind(TextBlock.TextProperty, new Binding("Label"));
        tagText.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
        tag.Child = tagText;
        grid.Children.Add(tag);

        var prefix = new TextBlock
        {
            Text = "geoip:",
            Opacity = 0.55,
            FontFamily = new FontFamily(MonospaceFonts),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(prefix, 1);
        grid.Children.Add(prefix);

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily(MonospaceFonts),
            VerticalAlignment = VerticalAlignment.Center
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);

        var removeButton = new Button
        {
            Content = new MaterialIcon
            {
                Kind = MaterialIconKind.Close,
                Width = 16,
                Height = 16
            }
        };
        Grid.SetColumn(removeButton, 3);
        removeButton.Classes.Add("icon");
        // The row's DataContext is the rule itself, so the command comes from the enclosing
        // ItemsControl's DataContext, not from the item.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveGeoIpRuleCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty binding passes the row's own item as the parameter, which tells the command
        // which rule to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        // Also read from the ItemsControl's DataContext, so the button is disabled whenever the
        // editor does not allow changes.
        removeButton.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsEditable")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        grid.Children.Add(removeButton);

        return border;
    }
}
