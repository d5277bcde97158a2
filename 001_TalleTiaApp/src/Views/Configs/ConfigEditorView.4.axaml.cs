using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace TalleTia.App.Views.Configs;

public partial class ConfigEditorView : UserControl
{
    private static readonly FontFamily MonospaceFont = new("Consolas,Menlo,monospace");

    public ConfigEditorView() => InitializeComponent();

    // Card shown for each routing rule in the editor's rule list.
    internal static IDataTemplate RuleRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildRuleRow());

    private static Control BuildRuleRow()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        // Dynamic resources update the card's colours when the theme's resources change.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("NavPaneBackground"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("DividerBrush"));

        // Badge and buttons size to their content; the details column takes the remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        card.Child = grid;

        grid.Children.Add(BuildActionBadge());
        grid.Children.Add(BuildRuleDetails());
        grid.Children.Add(BuildRuleButtons());

        return card;
    }

    private static Control BuildActionBadge()
    {
        // The badge background uses the same ActionColor as the label text at 18% opacity, giving
        // a tinted fill behind full-colour text.
        var badgeBrush = new SolidColorBrush { Opacity = 0.18 };
        badgeBrush.Bind(SolidColorBrush.ColorProperty, new Binding("ActionColor"));

        var label = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        label.Bind(TextBlock.TextProperty, new Binding("ActionLabel"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("ActionColor"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = badgeBrush,
            Child = label,
        };
        Grid.SetColumn(badge, 0);
        return badge;
    }

    private static Control BuildRuleDetails()
    {
        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(details, 1);

        details.Children.Add(BuildLabelledValue("CIDR", "Cidr"));
        details.Children.Add(BuildLabelledValue("PREFIX", "Prefix"));

        var catchAll = new TextBlock
        {
            Text = "catch-all",
            Opacity = 0.55,
            FontStyle = FontStyle.Italic,
        };
        catchAll.Bind(Visual.IsVisibleProperty, new Binding("IsCatchAll"));
        details.Children.Add(catchAll);

        return details;
    }

    private static Control BuildLabelledValue(string caption, string valuePath)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        // The row is hidden only when the value is null; an empty string still shows the caption
        // with a blank value.
        row.Bind(Visual.IsVisibleProperty, new Binding(valuePath) { Converter = ObjectConverters.IsNotNull });

        row.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 10,
            Opacity = 0.55,
        });

        var value = new TextBlock { FontFamily = MonospaceFont };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        row.Children.Add(value);

        return row;
    }

    private static Control BuildRuleButtons()
    {
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(buttons, 2);

        buttons.Children.Add(BuildRuleButton("MoveRuleUpCommand", MaterialIconKind.ChevronUp));
        buttons.Children.Add(BuildRuleButton("MoveRuleDownCommand", MaterialIconKind.ChevronDown));
        buttons.Children.Add(BuildRuleButton("RemoveRuleCommand", MaterialIconKind.Close));

        return buttons;
    }

    private static Button BuildRuleButton(string commandName, MaterialIconKind icon)
    {
        var button = new Button
        {
            Content = new MaterialIcon
            {
                Kind = icon,
                Width = 16,
                Height = 16,
            },
        };
        button.Classes.Add("icon");
        // The row's data context is the rule, so commands come from the editor's view model
        // through FromEditor rather than a plain binding.
        button.Bind(Button.CommandProperty, FromEditor(commandName));
        // An empty binding passes the row's own data context, the rule, as the parameter, so the
        // shared editor command knows which rule to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Enablement follows CanEdit in addition to the command's own CanExecute, so all three
        // buttons disable together when editing is off.
        button.Bind(InputElement.IsEnabledProperty, FromEditor("CanEdit"));
        return button;
    }

    // Binds to a member of the editor's view model, which is the data context of the enclosing list.
    private static Binding FromEditor(string memberName) => new("DataContext." + memberName)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl),
        },
    };
}
