using System;
using Avalonia.Controls;
using Avalonia.Input;
using TalleTia.App.ViewModels.Dashboard;

namespace TalleTia.App.Views.Dashboard;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();

    /// <summary>
    /// The profiles panel opens at the width stored in the view model.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is DashboardViewModel vm)
        {
            ProfilesSplitGrid.ColumnDefinitions[0].Width = new GridLength(vm.ProfilesPanelWidth, GridUnitType.Pixel);
        }
    }

    /// <summary>
    /// The width is written back once per drag; the view model saves it only inside 200–800 and
    /// when it moved by at least one pixel.
    /// </summary>
    private void OnProfilesSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        if (DataContext is DashboardViewModel vm)
        {
            vm.ProfilesPanelWidth = ProfilesSplitGrid.ColumnDefinitions[0].ActualWidth;
        }
    }
}
