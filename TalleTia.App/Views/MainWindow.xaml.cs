/*
 * Builds the borderless main window entirely in code and loads its look and navigation. A rounded
 * shell with a transparent background draws the frame. Custom title-bar buttons come in two
 * styles, Windows-like and mac-like, and eight transparent grips sit along the edges for resizing.
 * Both navigation lists hold items tagged with a NavigationItem, and their labels bind to the
 * DataContext. InitializeComponent must register names in the NameScope so that TryFindControl can
 * later find the lists. InitNavAsync checks the stored license and either shows one license entry
 * or rebuilds the full menus. UpdateTheme copies application colour resources into window-level
 * brushes.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using TalleTia.App.Controls;
using TalleTia.App.ViewModels;
using TalleTia.Core.Enums;
using TalleTia.Core.Managed;
using TalleTia.Core.Models;
using TalleTia.Core.Services;
using TalleTia.Infrastructure.Managed;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalleTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Assigned in InitializeComponent, which the constructor runs first, so they are set before
    /// any handler can use them.
    /// </summary>
    private ListBox SystemNav = null!;
    /// <summary>
    /// Starts at Dashboard (index 0), and its SelectionChanged handler is attached only after that
    /// first selection is made.
    /// </summary>
    private ListBox MainNav = null!;
    /// <summary>
    /// Border parts of the frame, kept as fields so code outside InitializeComponent can reach them
    /// without a name lookup.
    /// </summary>
    private Border WindowShell = null!, HeaderBar = null!, NavHeader = null!;
    /// <summary>
    /// Two alternative caption-button rows; the mac-style row starts hidden (IsVisible = false)
    /// while the Windows-style row starts visible.
    /// </summary>
    private StackPanel WindowsChromeButtons = null!, MacChromeButtons = null!;

    /// <summary>
    /// The window is built in code with no system frame (WindowDecorations.None) and a transparent
    /// background. The rounded WindowShell border draws the visible frame. Controls made here are
    /// found by name only because they are registered in the NameScope at the end.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "AlvaVik VPN";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TalleTia.App/Assets/AppIcon/icon-512.png")));
        Width = 1100;
        Height = 700;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowDecorations = WindowDecorations.None;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = Brushes.Transparent;

        AddWindowStyles();

        var nameScope = new NameScope();

        var navHeader = NavHeader = new Border
        {
            Name = "NavHeader",
            [Grid.RowProperty] = 0,
            Padding = new Thickness(16, 20, 16, 20),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("DividerBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        [Grid.RowProperty] = 0,
                        [Grid.ColumnProperty] = 0,
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "brand-title" },
                                Text = "AlvaVik VPN",
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentGradientBrush"),
                            },
                            new TextBlock { Text = "Desktop", FontSize = 12, Opacity = 0.6, Margin = new Thickness(0, 2, 0, 0) },
                        }
                    },
                    new Border
                    {
                        [Grid.RowProperty] = 0,
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Background = Brush.Parse("#E53935"),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(6, 2, 6, 2),
                        [!Visual.IsVisibleProperty] = new Binding("HasUpdate"),
                        [!ToolTip.TipProperty] = new Binding("Dashboard.UpdateAvailableLabel"),
                        Child = new TextBlock { Text = "!", Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 11 },
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        [Grid.ColumnSpanProperty] = 2,
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 14, 0, 0),
                        Children =
                        {
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 0,
                                [!TextBlock.TextProperty] = new Binding("SelectedProtocolLabel"),
                                FontSize = 12,
                                FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center,
                                Opacity = 0.75,
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Orientation = Avalonia.Layout.Orientation.Horizontal,
                                Spacing = 6,
                                [!ToolTip.TipProperty] = new Binding("ProtocolSelectorTooltip"),
                                Children =
                                {
                                    CreateProtocolToggle("TrustTunnel", "trusttunnel.png", "IsTrustTunnelProtocolSelected", "SelectTrustTunnelProtocolCommand"),
                                    CreateProtocolToggle("AmneziaWG", "amneziawg.png", "IsAmneziaWgProtocolSelected", "SelectAmneziaWgProtocolCommand"),
                                }
                            },
                        }
                    },
                }
            }
        };

        SystemNav = new ListBox
        {
            Name = "SystemNav",
            Classes = { "nav" },
            Padding = new Thickness(8, 0, 8, 8),
        };
        AddSystemNavItems(SystemNav);
        SystemNav.SelectionChanged += SystemNav_OnSelectionChanged;

        var systemSection = new StackPanel
        {
            [Grid.RowProperty] = 3,
            Children =
            {
                new Border
                {
                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("DividerBrush"),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Margin = new Thickness(12, 4, 12, 0),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("SystemSectionLabel"),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Opacity = 0.55,
                    Margin = new Thickness(20, 10, 20, 4),
                },
                SystemNav,
            }
        };

        var networkSection = new StackPanel
        {
            [Grid.RowProperty] = 2,
            Spacing = 6,
            Margin = new Thickness(16, 8, 16, 12),
            VerticalAlignment = VerticalAlignment.Bottom,
            [!Visual.IsVisibleProperty] = new Binding("HasActiveProfileForInterface"),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("InterfaceSelectorLabel"),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Opacity = 0.65,
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new MaterialIcon
                        {
                            [Grid.ColumnProperty] = 0,
                            Kind = MaterialIconKind.Lan,
                            Width = 18,
                            Height = 18,
                            VerticalAlignment = VerticalAlignment.Center,
                            Opacity = 0.72,
                        },
                        new ComboBox
                        {
                            [Grid.ColumnProperty] = 1,
                            [!ItemsControl.ItemsSourceProperty] = new Binding("NetworkInterfaces"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedNetworkInterface"),
                            [!InputElement.IsEnabledProperty] = new Binding("CanChangeNetworkInterface"),
                            MaxDropDownHeight = 280,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Margin = new Thickness(8, 0, 6, 0),
                            [!ToolTip.TipProperty] = new Binding("InterfaceSelectorTooltip"),
                            ItemTemplate = new FuncDataTemplate<VpnNetworkInterfaceItem>((_, _) => BuildNetworkInterfaceItemTemplate()),
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            [!Button.CommandProperty] = new Binding("RefreshNetworkInterfacesCommand"),
                            [!InputElement.IsEnabledProperty] = new Binding("CanRefreshNetworkInterfaces"),
                            Padding = new Thickness(7, 5, 7, 5),
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            [!ToolTip.TipProperty] = new Binding("InterfaceRefreshTooltip"),
                            Content = new MaterialIcon { Kind = MaterialIconKind.Refresh, Width = 16, Height = 16 },
                        },
                    }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("InterfaceSelectorError"),
                    FontSize = 10,
                    Foreground = Brush.Parse("#EA4335"),
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = new Binding("InterfaceSelectorError") { Converter = StringConverters.IsNotNullOrEmpty },
                },
            }
        };

        MainNav = new ListBox
        {
            Name = "MainNav",
            [Grid.RowProperty] = 1,
            Classes = { "nav" },
        };
        AddMainNavItems(MainNav);
        MainNav.SelectedIndex = 0;
        MainNav.SelectionChanged += MainNav_OnSelectionChanged;

        var navPane = new Border
        {
            [Grid.ColumnProperty] = 0,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("NavPaneBackground"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("DividerBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
                Children = { navHeader, systemSection, networkSection, MainNav }
            }
        };

        var headerBar = HeaderBar = new Border
        {
            Name = "HeaderBar",
            [DockPanel.DockProperty] = Dock.Top,
            Padding = new Thickness(24, 16, 150, 16),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("DividerBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CurrentView.Header"),
                FontSize = 22,
                FontWeight = FontWeight.SemiBold,
            },
        };

        var contentArea = new DockPanel
        {
            [Grid.ColumnProperty] = 1,
            Children =
            {
                headerBar,
                new TransitioningContentControl
                {
                    [!ContentControl.ContentProperty] = new Binding("CurrentView"),
                    Padding = new Thickness(24),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    PageTransition = new CrossFade(TimeSpan.FromMilliseconds(180)),
                },
            }
        };

        var mainLayout = new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("!IsOnboarding"),
            ColumnDefinitions = new ColumnDefinitions("220,*"),
            Children = { navPane, contentArea }
        };

        var fullScreenHost = new ContentControl
        {
            [!ContentControl.ContentProperty] = new Binding("Onboarding"),
            [!Visual.IsVisibleProperty] = new Binding("IsOnboarding"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            ZIndex = 20,
        };

        var titleBar = new Border
        {
            Height = 32,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent,
            ZIndex = 25,
        };
        titleBar.PointerPressed += TitleBar_OnPointerPressed;
        titleBar.DoubleTapped += TitleBar_OnDoubleTapped;

        var minimizeButton = new Button
        {
            Classes = { "chrome" },
            Content = new MaterialIcon { Kind = MaterialIconKind.WindowMinimize, Width = 16, Height = 16 },
        };
        minimizeButton.Click += OnMinimize;

        var maximizeButton = new Button
        {
            Classes = { "chrome" },
            Content = new MaterialIcon { Kind = MaterialIconKind.WindowMaximize, Width = 16, Height = 16 },
        };
        maximizeButton.Click += OnMaximizeRestore;

        var closeButton = new Button
        {
            Classes = { "chrome", "close" },
            Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 16, Height = 16 },
        };
        closeButton.Click += OnClose;

        var windowsChromeButtons = WindowsChromeButtons = new StackPanel
        {
            Name = "WindowsChromeButtons",
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            ZIndex = 27,
            Children = { minimizeButton, maximizeButton, closeButton }
        };

        var macCloseButton = CreateMacButton("#FF5F57", "×", 11);
        macCloseButton.Click += OnClose;

        var macMinimizeButton = CreateMacButton("#FEBC2E", "−", 12);
        macMinimizeButton.Click += OnMinimize;

        var macMaximizeButton = CreateMacButton("#B0B0B0", "+", 11);
        macMaximizeButton.Name = "MacMaximizeButton";
        macMaximizeButton.Click += OnMaximizeRestore;
        macMaximizeButton.IsEnabled = false;

        var macChromeButtons = MacChromeButtons = new StackPanel
        {
            Name = "MacChromeButtons",
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 0, 0, 0),
            Spacing = 0,
            ZIndex = 27,
            IsVisible = false,
            Children = { macCloseButton, macMinimizeButton, macMaximizeButton }
        };

        var modalHost = new ContentControl
        {
            [!ContentControl.ContentProperty] = new Binding("Tutorial"),
            [!Visual.IsVisibleProperty] = new Binding("IsTutorialActive"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            ZIndex = 30,
        };

        var windowShell = WindowShell = new Border
        {
            Name = "WindowShell",
            [!Border.BackgroundProperty] = new DynamicResourceExtension("WindowBackground"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("DividerBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Child = new Grid
            {
                Children =
                {
                    new ThemeBackgroundField(),
                    fullScreenHost,
                    mainLayout,
                    titleBar,
                    windowsChromeButtons,
                    macChromeButtons,
                    CreateResizeGrip("NorthWest", StandardCursorType.TopLeftCorner, HorizontalAlignment.Left, VerticalAlignment.Top, 10, 10, default),
                    CreateResizeGrip("NorthEast", StandardCursorType.TopRightCorner, HorizontalAlignment.Right, VerticalAlignment.Top, 10, 10, default),
                    CreateResizeGrip("SouthWest", StandardCursorType.BottomLeftCorner, HorizontalAlignment.Left, VerticalAlignment.Bottom, 10, 10, default),
                    CreateResizeGrip("SouthEast", StandardCursorType.BottomRightCorner, HorizontalAlignment.Right, VerticalAlignment.Bottom, 10, 10, default),
                    CreateResizeGrip("North", StandardCursorType.TopSide, HorizontalAlignment.Stretch, VerticalAlignment.Top, double.NaN, 5, new Thickness(10, 0, 10, 0)),
                    CreateResizeGrip("South", StandardCursorType.BottomSide, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, double.NaN, 5, new Thickness(10, 0, 10, 0)),
                    CreateResizeGrip("West", StandardCursorType.LeftSide, HorizontalAlignment.Left, VerticalAlignment.Stretch, 5, double.NaN, new Thickness(0, 10, 0, 10)),
                    CreateResizeGrip("East", StandardCursorType.RightSide, HorizontalAlignment.Right, VerticalAlignment.Stretch, 5, double.NaN, new Thickness(0, 10, 0, 10)),
                    modalHost,
                    new PopupOverlay { ZIndex = 40 },
                }
            }
        };

        Content = windowShell;

        nameScope.Register("WindowShell", windowShell);
        nameScope.Register("NavHeader", navHeader);
        nameScope.Register("SystemNav", SystemNav);
        nameScope.Register("MainNav", MainNav);
        nameScope.Register("HeaderBar", headerBar);
        nameScope.Register("WindowsChromeButtons", windowsChromeButtons);
        nameScope.Register("MacChromeButtons", macChromeButtons);
        nameScope.Register("MacMaximizeButton", macMaximizeButton);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Registers every window-level style that InitializeComponent relies on through class names:
    /// chrome, mac, close, protocol-selector, brand-title, nav and macGlyph.
    /// </summary>
    private void AddWindowStyles()
    {
        // Base caption-button look: a flat 38×28 button that cannot take focus and sits dimmed at
        // 0.65 opacity until hovered.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.WidthProperty, 38d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Button.PaddingProperty, new Thickness(0)),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Button.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Button.FontSizeProperty, 12d),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(InputElement.FocusableProperty, false),
                new Setter(Visual.OpacityProperty, 0.65),
            }
        });
        // Hover brings the caption button to full opacity.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome").Class(":pointerover"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) }
        });
        // Targets the ContentPresenter inside the button template, because the template paints the
        // background there and setting Button.Background alone would not control it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        // A translucent grey hover fill for the minimise and maximise buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("#22808080")) }
        });
        // It is added after the generic hover fill, so the red fill wins for the close button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome").Class("close").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("#E53935")) }
        });
        // White glyph on the red hover fill, so the close icon stays readable.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome").Class("close").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Button.ForegroundProperty, Brushes.White),
                new Setter(Visual.OpacityProperty, 1d),
            }
        });
        // Mac-style buttons reuse the chrome class but are narrower (24 wide) and start at full
        // opacity, overriding the base 0.65.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome").Class("mac"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 24d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Button.PaddingProperty, new Thickness(0)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(Visual.OpacityProperty, 1d),
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(InputElement.FocusableProperty, false),
            }
        });
        // The presenter stays transparent so only the coloured circle drawn by CreateMacButton is
        // visible.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome").Class("mac").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        // It is also transparent on hover, which cancels the grey hover fill that the generic
        // chrome rule would otherwise apply.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome").Class("mac").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        // The glyph inside a mac button starts at opacity 0 and shows only while the pointer is
        // over that button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chrome").Class("mac").Class(":pointerover").Descendant().Is<TextBlock>().Class("macGlyph"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) }
        });
        // Square 32×32 protocol toggles with a divider-coloured outline, dimmed to 0.72 when not
        // selected.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("protocol-selector"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 32d),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(ToggleButton.PaddingProperty, new Thickness(0)),
                new Setter(ToggleButton.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(ToggleButton.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ToggleButton.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(ToggleButton.BackgroundProperty, Brushes.Transparent),
                new Setter(ToggleButton.BorderBrushProperty, new DynamicResourceExtension("DividerBrush")),
                new Setter(ToggleButton.BorderThicknessProperty, new Thickness(1)),
                new Setter(Visual.OpacityProperty, 0.72),
                new Setter(InputElement.FocusableProperty, false),
            }
        });
        // Hover raises the toggle to full opacity.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("protocol-selector").Class(":pointerover"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) }
        });
        // The checked toggle gets the accent fill, white foreground and no outline, which marks
        // the active protocol.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("protocol-selector").Class(":checked"))
        {
            Setters =
            {
                new Setter(ToggleButton.BackgroundProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(ToggleButton.ForegroundProperty, Brushes.White),
                new Setter(ToggleButton.BorderBrushProperty, Brushes.Transparent),
                new Setter(Visual.OpacityProperty, 1d),
            }
        });
        // Heading style for the product name in the nav header.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("brand-title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 20d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // Removes the ListBox frame so both navigation lists blend into the nav pane.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("nav"))
        {
            Setters =
            {
                new Setter(ListBox.BackgroundProperty, Brushes.Transparent),
                new Setter(ListBox.BorderThicknessProperty, new Thickness(0)),
                new Setter(ListBox.PaddingProperty, new Thickness(8)),
            }
        });
        // Roomier, rounded rows with a little vertical space between nav entries.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("nav").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ListBoxItem.PaddingProperty, new Thickness(12, 10, 12, 10)),
                new Setter(ListBoxItem.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2)),
            }
        });
        // Background changes on nav rows, such as hover or selection, fade over 160 ms instead of
        // switching at once.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("nav").Descendant().OfType<ListBoxItem>().Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        Property = ContentPresenter.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(160),
                        Easing = new QuadraticEaseOut(),
                    }
                }),
            }
        });
    }

    /// <summary>
    /// Builds one nav row. The Tag holds the NavigationItem that the selection handlers act on, and
    /// the label text binds to labelPath on the DataContext.
    /// </summary>
    private static ListBoxItem CreateNavItem(NavigationItem tag, MaterialIconKind icon, string labelPath)
    {
        return new ListBoxItem
        {
            Tag = tag,
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new MaterialIcon { Kind = icon, Width = 18, Height = 18, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    new TextBlock { [!TextBlock.TextProperty] = new Binding(labelPath), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
                }
            }
        };
    }

    /// <summary>
    /// The full system set: Settings and About. The Installer is reached from Settings only.
    /// </summary>
    private static void AddSystemNavItems(ListBox list)
    {
        // Settings comes first, so index 0 of SystemNav is Settings.
        list.Items.Add(CreateNavItem(NavigationItem.Settings, MaterialIconKind.Cog, "NavSettingsLabel"));
        list.Items.Add(CreateNavItem(NavigationItem.About, MaterialIconKind.Information, "NavAboutLabel"));
    }

    /// <summary>
    /// The full main set, in MainWindowViewModel's label order.
    /// </summary>
    private static void AddMainNavItems(ListBox list)
    {
        // Dashboard is at index 0, so the SelectedIndex = 0 set after this call selects it.
        list.Items.Add(CreateNavItem(NavigationItem.Dashboard, MaterialIconKind.ViewDashboard, "NavDashboardLabel"));
        list.Items.Add(CreateNavItem(NavigationItem.Logs, MaterialIconKind.FormatListBulleted, "NavLogsLabel"));
        list.Items.Add(CreateNavItem(NavigationItem.History, MaterialIconKind.History, "NavHistoryLabel"));
        list.Items.Add(CreateNavItem(NavigationItem.Diagnostics, MaterialIconKind.Stethoscope, "NavDiagnosticsLabel"));
    }

    /// <summary>
    /// Looks the control up through the NameScope set at the end of InitializeComponent; a name not
    /// registered there returns false.
    /// </summary>
    private bool TryFindControl<T>(string name, [NotNullWhen(true)] out T? control) where T : Control
    {
        // NotNullWhen(true) lets callers use the control without a null check once this returns
        // true.
        control = this.FindControl<T>(name);
        return control is not null;
    }

    /// <summary>
    /// Every network-interface entry uses the same builder; the template ignores its arguments and
    /// the item reaches the control through its DataContext.
    /// </summary>
    private static Control BuildNetworkInterfaceItemTemplate() => BuildTrimmedItemText();

    /// <summary>
    /// Makes one protocol toggle. The tooltip is the fixed protocol name, while the checked state
    /// and the command bind by path to the DataContext.
    /// </summary>
    private static ToggleButton CreateProtocolToggle(string toolTip, string iconFile, string isCheckedPath, string commandPath)
    {
        // IsChecked binds one way, so clicking never writes back; the toggle shows whatever the
        // view model reports after the command runs.
        return new ToggleButton
        {
            Classes = { "protocol-selector" },
            [!ToggleButton.IsCheckedProperty] = new Binding(isCheckedPath) { Mode = BindingMode.OneWay },
            [!Button.CommandProperty] = new Binding(commandPath),
            [ToolTip.TipProperty] = toolTip,
            Content = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Child = new Image
                {
                    Source = new Bitmap(AssetLoader.Open(new Uri("avares://TalleTia.App/Assets/Protocols/" + iconFile))),
                    Stretch = Stretch.UniformToFill,
                }
            }
        };
    }

    /// <summary>
    /// Draws a mac-style traffic-light button: a 14×14 grid holds a circle (corner radius 7, half
    /// of 14) and a glyph that stays invisible until hovered.
    /// </summary>
    private static Button CreateMacButton(string color, string glyph, double glyphSize)
    {
        return new Button
        {
            Classes = { "chrome", "mac" },
            Content = new Grid
            {
                Width = 14,
                Height = 14,
                Children =
                {
                    new Border { CornerRadius = new CornerRadius(7), Background = Brush.Parse(color) },
                    new TextBlock
                    {
                        Text = glyph,
                        FontSize = glyphSize,
                        FontWeight = FontWeight.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.Black,
                        Classes = { "macGlyph" },
                        Opacity = 0,
                    }
                }
            }
        };
    }

    /// <summary>
    /// Creates an invisible resize strip. A width or height of NaN stretches it along its edge, and
    /// the Tag carries the edge name so that one handler serves all eight grips.
    /// </summary>
    private Border CreateResizeGrip(string edge, StandardCursorType cursor, HorizontalAlignment horizontal, VerticalAlignment vertical, double width, double height, Thickness margin)
    {
        // ZIndex 26 puts grips above the drag title bar (25) but below the caption buttons (27),
        // so buttons in a corner still take clicks.
        var grip = new Border
        {
            Margin = margin,
            Width = width,
            Height = height,
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
            Background = Brushes.Transparent,
            Cursor = new Cursor(cursor),
            ZIndex = 26,
            Tag = edge,
        };
        grip.PointerPressed += OnResizePointerPressed;
        return grip;
    }

    /// <summary>
    /// Rebuilds both nav lists from the license state: an invalid license leaves a single license
    /// entry, and a valid one restores the full menus.
    /// </summary>
    private async Task InitNavAsync()
    {
        bool licenseValid;
        // Any exception from the license check counts as no valid license rather than failing the
        // window.
        try
        {
            licenseValid = await HasValidLicenseAsync();
        }
        catch { licenseValid = false; /* unreadable license — show license activation */ }

        if (!licenseValid)
        {
            // Both list lookups are guarded, so a missing name only skips that list.
            if (TryFindControl<ListBox>("SystemNav", out var systemNav))
            {
                // Clearing first makes the license entry the only system item.
                systemNav.Items.Clear();
                var licenseItem = new ListBoxItem
                {
                    Tag = NavigationItem.License,
                    Content = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new Material.Icons.Avalonia.MaterialIcon { Kind = Material.Icons.MaterialIconKind.Shield, Width = 18, Height = 18, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                            new TextBlock { Text = "Activate License", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
                        }
                    }
                };
                // It gets a fixed English label rather than a bound label, unlike the entries from
                // CreateNavItem.
                systemNav.Items.Add(licenseItem);
                // Selecting the entry fires SystemNav_OnSelectionChanged, which navigates to the
                // license page when the DataContext is a MainWindowViewModel.
                systemNav.SelectedIndex = 0;
            }

            // Emptying MainNav leaves no way to reach the other pages until the license becomes
            // valid.
            if (TryFindControl<ListBox>("MainNav", out var mainNav))
            {
                mainNav.Items.Clear();
            }

            Title = "AlvaVik VPN";
            return;
        }

        // The valid path always clears before adding, so running InitNavAsync again never
        // duplicates entries.
        if (TryFindControl<ListBox>("SystemNav", out var systemNavRestore))
        {
            systemNavRestore.Items.Clear();
            AddSystemNavItems(systemNavRestore);
        }

        if (TryFindControl<ListBox>("MainNav", out var mainNavRestore))
        {
            mainNavRestore.Items.Clear();
            AddMainNavItems(mainNavRestore);
            // Because MainNav_OnSelectionChanged is attached to this list, selecting index 0 also
            // navigates to Dashboard.
            mainNavRestore.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Does nothing unless the DataContext is a MainWindowViewModel and an Application exists. Each brush
    /// is replaced only when the matching app resource is a Color. Otherwise the window's current
    /// resource stays.
    /// </summary>
    private void UpdateTheme()
    {
        // The view model is used only as a gate; nothing else is read from it.
        if (!(DataContext is MainWindowViewModel vm)) return;
        var app = Application.Current;
        if (app is null) return;

        // Window resources take precedence over application resources for DynamicResource lookups
        // inside the window, so these brushes override the app-level ones. A key holding anything
        // other than a Color, such as a brush, is skipped.
        if (app.TryGetResource("--bg-start", null, out var bgStart) && bgStart is Avalonia.Media.Color bgStartColor) Resources["WindowBackground"] = new Avalonia.Media.SolidColorBrush(bgStartColor);
        if (app.TryGetResource("--bg-end", null, out var bgEnd) && bgEnd is Avalonia.Media.Color bgEndColor) Resources["WindowBackgroundEnd"] = new Avalonia.Media.SolidColorBrush(bgEndColor);
        if (app.TryGetResource("--accent", null, out var accent) && accent is Avalonia.Media.Color accentColor) Resources["AccentBrush"] = new Avalonia.Media.SolidColorBrush(accentColor);
        if (app.TryGetResource("--accent-2", null, out var acc2) && acc2 is Avalonia.Media.Color acc2Color) Resources["AccentBrush2"] = new Avalonia.Media.SolidColorBrush(acc2Color);
        if (app.TryGetResource("--secondary", null, out var sec) && sec is Avalonia.Media.Color secColor) Resources["AccentBrushSecondary"] = new Avalonia.Media.SolidColorBrush(secColor);
        if (app.TryGetResource("--danger", null, out var danger) && danger is Avalonia.Media.Color dangerColor) Resources["DangerBrush"] = new Avalonia.Media.SolidColorBrush(dangerColor);
        if (app.TryGetResource("--text", null, out var text) && text is Avalonia.Media.Color textColor) Resources["TextBrush"] = new Avalonia.Media.SolidColorBrush(textColor);
        if (app.TryGetResource("--muted", null, out var muted) && muted is Avalonia.Media.Color mutedColor) Resources["MutedBrush"] = new Avalonia.Media.SolidColorBrush(mutedColor);
        // NavPaneBackground feeds the nav pane Border created in InitializeComponent.
        if (app.TryGetResource("--nav-bg", null, out var nav) && nav is Avalonia.Media.Color navColor) Resources["NavPaneBackground"] = new Avalonia.Media.SolidColorBrush(navColor);
        if (app.TryGetResource("--card-bg", null, out var card) && card is Avalonia.Media.Color cardColor) Resources["CardBackground"] = new Avalonia.Media.SolidColorBrush(cardColor);
        // DividerBrush is used by the shell outline, the header dividers and the protocol toggle
        // outlines, so this one colour recolours all of them.
        if (app.TryGetResource("--glass-border", null, out var gb) && gb is Avalonia.Media.Color gbColor) Resources["DividerBrush"] = new Avalonia.Media.SolidColorBrush(gbColor);
    }

    /// <summary>
    /// Starts a window move on a left-button press, but only when the press is not inside a
    /// ComboBox.
    /// </summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A ComboBox opens on release and leaves the press unhandled, so a press inside one (its
        // box or its drop-down items) never starts the move drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && (e.Source as ILogical)?.FindLogicalAncestorOfType<ComboBox>(includeSelf: true) is null)
        {
            BeginMoveDrag(e);
            // On Linux the header bar runs this first; handled, the window does not run it again.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Builds its own storage, protocol and server services on each call, reads the stored license
    /// bytes and accepts a JSON envelope or a line envelope. An expiry that parses must lie in the
    /// future.
    /// </summary>
    private static async Task<bool> HasValidLicenseAsync()
    {
        // Uses file storage when the platform supports it, otherwise in-memory storage.
        var fs = FileBasedSecureStorage.IsSupported ? (ISecureStorageService)new FileBasedSecureStorage() : new InMemorySecureStorage();
        var dataDir = AppRuntimePaths.GetDataDirectory();
        var protocolService = new ProtocolConfigurationService(dataDir);
        // The server service runs in memory when no cache path resolves, which includes an empty
        // or whitespace path.
        var sm = ServerManagementService.Create(
            useInMemory: string.IsNullOrWhiteSpace(FileBasedSecureStorage.ResolveCachePath()));
        var vault = new LicenseVaultService(fs, protocolService, sm);
        // Signatures are checked against the public key built into the app.
        var verifier = new LicenseSignatureService(LicenseSignatureService.GetEmbeddedPublicKeyPem());
        var bytes = await vault.GetLicenseFileBytesAsync();
        // Null or zero-length bytes mean no license.
        if (bytes is not { Length: > 0 }) return false;

        // Try both envelope formats
        try
        {
            // Any exception in this block falls through to the line format, including one thrown
            // during verification.
            var doc = System.Text.Json.JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            // A JSON envelope needs both payload and signature; JSON that lacks either also falls
            // through to the line format.
            if (root.TryGetProperty("payload", out var payload) && root.TryGetProperty("signature", out _))
            {
                // With no expiresAt, or with a JSON null, the signature alone decides.
                if (!payload.TryGetProperty("expiresAt", out var exp) || exp.ValueKind == System.Text.Json.JsonValueKind.Null)
                    return verifier.VerifyJsonEnvelope(bytes);
                // A string expiry that parses must be later than now in UTC and carry a valid
                // signature. A non-string or unparseable expiry is ignored, and only the signature
                // counts.
                return exp.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(exp.GetString(), out var dt)
                    ? dt.ToUniversalTime() > DateTime.UtcNow && verifier.VerifyJsonEnvelope(bytes)
                    : verifier.VerifyJsonEnvelope(bytes);
            }
        }
        catch { /* not JSON envelope */ }

        // Line envelope: header line, key=value lines and a sig= line
        var text = System.Text.Encoding.UTF8.GetString(bytes);
        // The header match ignores case, and "sig=" must appear somewhere in the text; otherwise
        // the license is invalid.
        if (!text.StartsWith("caltaNix=v1", StringComparison.OrdinalIgnoreCase) || text.IndexOf("sig=") < 0)
            return false;

        // Splits on "\n" after normalising CRLF and drops empty lines; these untrimmed lines are
        // what VerifyLineEnvelope receives.
        var lines = text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Keys match without regard to case, and a repeated key keeps its last value.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // The header line is skipped here by a case-sensitive prefix check, unlike the
            // case-insensitive check above.
            if (string.IsNullOrEmpty(line) || line.StartsWith("caltaNix=", StringComparison.Ordinal)) continue;
            var eq = line.IndexOf('=');
            // A line without '=' (index −1) or with an empty key (index 0, as in "=x") is skipped.
            if (eq <= 0) continue;
            // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c".
            dict[line.Substring(0, eq)] = line.Substring(eq + 1);
        }

        // A missing or empty expiresAt leaves the signature to decide alone.
        if (!dict.TryGetValue("expiresAt", out var expVal) || string.IsNullOrEmpty(expVal))
            return verifier.VerifyLineEnvelope(lines);

        // Unlike the JSON branch, an expiry that does not parse here makes the license invalid.
        return DateTime.TryParse(expVal, out var expiresAt)
            && expiresAt.ToUniversalTime() > DateTime.UtcNow
            && verifier.VerifyLineEnvelope(lines);
    }
}
