using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalleTia.App.ViewModels.Configs;
using Material.Icons;
using Material.Icons.Avalonia;

namespace TalleTia.App.Views.Configs;

public partial class ConfigEditorView : UserControl
{
    private const string MonospaceFonts = "Consolas,Menlo,monospace";

    public ConfigEditorView()
    {
        InitializeComponent();
    }

    private static Control BuildGeositeItem()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        // Resource observables keep the brushes in step when these resources change, unlike a
        // one-time lookup.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("NavPaneBackground"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("DividerBrush"));

        // The star column lets the value take the remaining width, keeping the button at the right
        // edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        border.Child = grid;

        var prefix = new TextBlock
        {
            Text = "geosite:",
            Opacity = 0.55,
            FontFamily = new FontFamily(MonospaceFonts),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        Grid.SetColumn(prefix, 0);
        grid.Children.Add(prefix);

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily(MonospaceFonts),
            VerticalAlignment = VerticalAlignment.Center
        };
        value.Bind(TextBlock.TextProperty, new Binding("Name"));
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);

        var removeButton = new Button();
        Grid.SetColumn(removeButton, 2);
        removeButton.Classes.Add("icon");
        // Each card's DataContext is its entry, so the command is looked up on the enclosing
        // ItemsControl's DataContext instead. Without the ancestor source, the binding would
        // search the entry and find nothing.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveGeositeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty binding passes the card's own DataContext, so the command receives the entry to
        // remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        // This follows the same ancestor's IsEditable, so every card's button toggles together.
        removeButton.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsEditable")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        removeButton.Content = new MaterialIcon
        {
            Kind = MaterialIconKind.Close,
            Width = 16,
            Height = 16
        };
        grid.Children.Add(removeButton);

        return border;
    }
}
