using Avalonia.Controls;

namespace ZalreTor.Views;

/// <summary>The steps, the bar and the sentences of a setup, shown alike on the setup and the update pages.</summary>
public partial class SetupProgressView : UserControl
{
    public SetupProgressView() => InitializeComponent();
}
