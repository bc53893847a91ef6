using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalreTor.ViewModels;

namespace ZalreTor.Views;

public partial class SetupView : UserControl
{
    /// <summary>
    /// Builds the layout from its markup; child controls exist only after this call.
    /// </summary>
    public SetupView() => InitializeComponent();

    /// <summary>
    /// The file dialog belongs to the window, so it is opened here rather than in the view model; the path it gives
    /// goes into the same box a person can type in.
    /// </summary>
    async void Choose(object? sender, RoutedEventArgs e)
    {
        var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Your disc image",
            FileTypeFilter = [new FilePickerFileType("Disc images") { Patterns = ["*.iso", "*.bin", "*.img"] }, FilePickerFileTypes.All],
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path && DataContext is SetupViewModel model)
            model.Disc = path;
    }
}
