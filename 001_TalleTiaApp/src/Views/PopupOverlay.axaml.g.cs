namespace TalleTia.App.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Markup.Xaml;
    
    
    /// <summary>
    /// PopupOverlay
    /// </summary>
    public partial class PopupOverlay : UserControl {
        
        public PopupOverlay()
        {
            InitializeComponent();
        }
    }
}
