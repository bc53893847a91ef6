/*
 * Sets up the Avalonia application by loading its XAML markup, then, when it runs with a classic
 * desktop lifetime, creates the main window whose view model is built from GameFolder.Find() and
 * false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Controls.Primitives;
using ZalreTor.Services;
using ZalreTor.ViewModels;
using ZalreTor.Views;

namespace ZalreTor
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Under any other lifetime no window is created here and only the base call runs.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow
                {
                    DataContext = new MainViewModel(GameFolder.Find(), false)
                };
            }
            // Runs after MainWindow is assigned.
            base.OnFrameworkInitializationCompleted();
        }
    }
}
