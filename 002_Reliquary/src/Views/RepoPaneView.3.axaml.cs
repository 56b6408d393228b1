using Avalonia.Controls;

namespace Reliquary.Views;

public partial class RepoPaneView : UserControl
{
    /// <summary>
    /// Markup and bindings live in RepoPaneView.axaml, typed against RepoPaneViewModel.
    /// </summary>
    public RepoPaneView()
    {
        // Must run first; it loads the XAML that builds the child controls.
        InitializeComponent();
    }
}
