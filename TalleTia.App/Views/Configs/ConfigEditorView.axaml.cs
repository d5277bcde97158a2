/*
 * Builds, in code, the item templates for three lists in the config editor: geoip rules, geosite
 * categories and routing rules. Each template is a FuncDataTemplate that ignores its arguments and
 * constructs a fresh control tree for every item. The item then becomes that tree's data context,
 * so plain paths such as "Category" or "Cidr" resolve against the row item. Row buttons instead
 * walk up to the nearest ItemsControl and bind through its DataContext to reach the editor's
 * commands. They pass the row item itself as the command parameter and take their enablement from
 * IsEditable.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TalleTia.App.ViewModels.Configs;
using Material.Icons;
using Material.Icons.Avalonia;

namespace TalleTia.App.Views.Configs;

/// <summary>
/// Layout and bindings live in the paired XAML; this class adds the row templates the XAML uses
/// through x:Static, built in code.
/// </summary>
public partial class ConfigEditorView : UserControl
{
    /// <summary>
    /// A comma-separated list of families, so a platform lacking the first family falls back to the
    /// next one in order.
    /// </summary>
    private const string MonospaceFonts = "Consolas,Menlo,monospace";
    /// <summary>
    /// One shared instance for every row the templates build, rather than a new FontFamily per row.
    /// </summary>
    private static readonly FontFamily MonospaceFont = new(MonospaceFonts);

    /// <summary>
    /// Turns a colour string of an item ("#RRGGBB") into the 18% tint used behind badge text.
    /// </summary>
    private static readonly IValueConverter TintBrushConverter =
        new FuncValueConverter<string?, IBrush?>(color =>
            color is not null && Color.TryParse(color, out var parsed)
                ? new SolidColorBrush(parsed, 0.18)
                : null);

    /// <summary>
    /// Both lambda arguments (the item and the name scope) are ignored; the row learns its item
    /// only later, through the data context the list assigns to the returned control.
    /// </summary>
    public static readonly IDataTemplate GeoIpRuleTemplate =
        new FuncDataTemplate<object>((_, _) => BuildGeoIpRuleRow());

    /// <summary>
    /// Card shown for each geosite category of the profile.
    /// </summary>
    public static readonly IDataTemplate GeositeTemplate =
        new FuncDataTemplate<object>((_, _) => BuildGeositeItem());

    // Card shown for each routing rule in the editor's rule list.
    public static IDataTemplate RuleRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildRuleRow());

    /// <summary>
    /// Used by the XAML loader and the application data templates. No DataContext is set, so the
    /// host must supply the view model.
    /// </summary>
    public ConfigEditorView()
    {
        InitializeComponent();
    }

    public ConfigEditorView(ConfigEditorViewModel viewModel)
    {
        InitializeComponent();
        // Set after the XAML tree is built; the lists inside it inherit this context unless they
        // set their own, which is what the ancestor bindings in the row templates rely on.
        DataContext = viewModel;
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
        // GetResourceObservable resolves the key from the border's place in the tree and keeps
        // following it, so the row picks up the brush once attached and again when theme resources
        // change.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("NavPaneBackground"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("DividerBrush"));

        // Columns hold, in order, the target tag, the fixed "geoip:" prefix, the category filling
        // the remaining width, and the remove button pinned to the right.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
        };
        border.Child = grid;

        var tag = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Same Color as the tag text at 0.18 opacity, so the badge is a faint tint behind
        // full-strength text. Bound on the border: a brush has no DataContext to bind from.
        tag.Bind(Border.BackgroundProperty, new Binding("TargetColor") { Converter = TintBrushConverter });
        Grid.SetColumn(tag, 0);

        var tagText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            FontFamily = MonospaceFont
        };
        tagText.Bind(TextBlock.TextProperty, new Binding("TargetLabel"));
        // Foreground takes the colour string directly through the binding's own string-to-brush
        // conversion; only the background needs TintBrushConverter, because it adds the 0.18
        // opacity.
        tagText.Bind(TextBlock.ForegroundProperty, new Binding("TargetColor"));
        tag.Child = tagText;
        grid.Children.Add(tag);

        var prefix = new TextBlock
        {
            Text = "geoip:",
            Opacity = 0.55,
            FontFamily = MonospaceFont,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(prefix, 1);
        grid.Children.Add(prefix);

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontFamily = MonospaceFont,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Combined with the prefix, a Category of "private" reads as "geoip:private".
        value.Bind(TextBlock.TextProperty, new Binding("Category"));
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
        // A plain path would resolve against the row item, which has no such command; walking up
        // to the hosting ItemsControl reaches the editor view model that owns the collection.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveGeoIpRuleCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty Binding yields the row's own data context, so the command receives the exact
        // item to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        // Bound separately from the command's CanExecute, so the button is disabled whenever the
        // editor is read-only, whatever the command reports.
        removeButton.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsEditable")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        grid.Children.Add(removeButton);

        return border;
    }

    /// <summary>
    /// Same card style and remove wiring as the geoip row, but without a target tag: three columns
    /// for prefix, category and button.
    /// </summary>
    private static Control BuildGeositeItem()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("NavPaneBackground"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("DividerBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        border.Child = grid;

        var prefix = new TextBlock
        {
            Text = "geosite:",
            Opacity = 0.55,
            FontFamily = MonospaceFont,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        Grid.SetColumn(prefix, 0);
        grid.Children.Add(prefix);

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontFamily = MonospaceFont,
            VerticalAlignment = VerticalAlignment.Center
        };
        value.Bind(TextBlock.TextProperty, new Binding("Category"));
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);

        var removeButton = new Button();
        Grid.SetColumn(removeButton, 2);
        removeButton.Classes.Add("icon");
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveGeositeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        removeButton.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsEditable")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // Same 16 by 16 close icon as the geoip row; setting it after the bindings changes nothing
        // about how they resolve.
        removeButton.Content = new MaterialIcon
        {
            Kind = MaterialIconKind.Close,
            Width = 16,
            Height = 16
        };
        grid.Children.Add(removeButton);

        return border;
    }

    /// <summary>
    /// Each of the three helpers sets its own Grid column (0, 1 and 2), so placement does not
    /// depend on the order they are added.
    /// </summary>
    private static Control BuildRuleRow()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        // DynamicResourceExtension gives the same live theme lookup as GetResourceObservable in
        // the other templates.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("NavPaneBackground"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("DividerBrush"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        card.Child = grid;

        grid.Children.Add(BuildActionBadge());
        grid.Children.Add(BuildRuleDetails());
        grid.Children.Add(BuildRuleButtons());

        return card;
    }

    private static Control BuildActionBadge()
    {
        var label = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        // The label text and its colour both come from the rule item, so each action gets its own
        // colour for the badge text.
        label.Bind(TextBlock.TextProperty, new Binding("ActionLabel"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("ActionColor"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = label,
        };
        // The badge background uses the same ActionColor as the label text at 18% opacity, giving
        // a tinted fill behind full-colour text. Bound on the border: a brush has no DataContext
        // to bind from.
        badge.Bind(Border.BackgroundProperty, new Binding("ActionColor") { Converter = TintBrushConverter });
        // Column 0 is sized Auto, so the badge takes only the width its label needs.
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

        // Each labelled row hides itself when its value is null; for example, a rule with Cidr
        // null and ClientRandomPrefix set shows only the PREFIX line.
        details.Children.Add(BuildLabelledValue("CIDR", "Cidr"));
        details.Children.Add(BuildLabelledValue("PREFIX", "ClientRandomPrefix"));

        var catchAll = new TextBlock
        {
            Text = "catch-all",
            Opacity = 0.55,
            FontStyle = FontStyle.Italic,
        };
        // Shown only while IsCatchAll is true, independent of whether either labelled row is
        // visible.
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
        // IsNotNull tests only for null, so an empty string keeps the row visible with a blank
        // value.
        row.Bind(Visual.IsVisibleProperty, new Binding(valuePath) { Converter = ObjectConverters.IsNotNull });

        row.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 10,
            Opacity = 0.55,
        });

        var value = new TextBlock { FontFamily = MonospaceFont };
        // The same path drives both the text here and the row's visibility above, so a row never
        // shows a caption without a value source.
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

        // The buttons appear left to right as up, down and remove; each one hands the row item to
        // its command.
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
        // The command is looked up on the editor view model rather than the row item, and the row
        // item is passed as the parameter below.
        button.Bind(Button.CommandProperty, FromEditor(commandName));
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Enablement follows IsEditable in addition to the command's own CanExecute, so all three
        // buttons disable together when editing is off.
        button.Bind(InputElement.IsEnabledProperty, FromEditor("IsEditable"));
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
