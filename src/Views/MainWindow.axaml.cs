using Avalonia.Controls;

namespace ZalreTor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the layout from its markup; the pages come from the view model set as its data context.
    /// </summary>
    public MainWindow() => InitializeComponent();
}
