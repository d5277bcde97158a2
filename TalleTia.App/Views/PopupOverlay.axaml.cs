/*
 * Popup user control whose constructor only loads its markup, plus three item templates built in
 * code. Each template calls its builder once per realized item, so every item gets a fresh control
 * whose bindings resolve against that item as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace TalleTia.App.Views;

public partial class PopupOverlay : UserControl
{
    public PopupOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Comma-separated font family list shared by the option and label builders.
    /// </summary>
    private const string MonospaceFonts = "Consolas,Menlo,monospace";

    /// <summary>
    /// Item template for a selectable option: a checkbox that is enabled only
    /// while the surrounding configuration editor allows editing.
    /// </summary>
    private static readonly FuncDataTemplate<object> OptionTemplate =
        new FuncDataTemplate<object>((_, _) => BuildOptionCheckBox());

    /// <summary>
    /// Item template for a single-line, trimmed monospace label.
    /// </summary>
    private static readonly FuncDataTemplate<object> LabelTemplate =
        new FuncDataTemplate<object>((_, _) => BuildLabelText());

    /// <summary>
    /// Item template that shows the item itself as text.
    /// </summary>
    private static readonly FuncDataTemplate<object> ValueTemplate =
        new FuncDataTemplate<object>((_, _) => BuildValueText());

    private static CheckBox BuildOptionCheckBox()
    {
        var checkBox = new CheckBox
        {
            FontFamily = new FontFamily(MonospaceFonts),
            FontSize = 12,
            Padding = new Thickness(6, 2, 6, 2),
        };

        // IsSelected and DisplayText bind to the item itself. IsEnabled instead walks up to the
        // nearest ItemsControl ancestor and reads IsEditable from that control's DataContext, so
        // one flag there enables or disables every checkbox in the list.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Bind(ContentControl.ContentProperty, new Binding("DisplayText"));
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsEditable")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });

        return checkBox;
    }

    private static TextBlock BuildLabelText()
    {
        // CharacterEllipsis trims overflowing text with an ellipsis instead of wrapping it, and
        // the bottom margin of 4 separates stacked labels.
        var textBlock = new TextBlock
        {
            FontFamily = new FontFamily(MonospaceFonts),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 4),
        };

        textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayText"));

        return textBlock;
    }

    private static TextBlock BuildValueText()
    {
        var textBlock = new TextBlock();

        // A Binding with an empty path targets the data context itself, so the item's text form is
        // shown without any property lookup.
        textBlock.Bind(TextBlock.TextProperty, new Binding());

        return textBlock;
    }
}
