using Avalonia.Controls;

namespace ZalreTor.Views;

public partial class SetupView : UserControl
{
    /// <summary>
    /// Builds the layout from its markup; child controls exist only after this call.
    /// </summary>
    public SetupView() => InitializeComponent();
}
