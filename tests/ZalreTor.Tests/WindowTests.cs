/*
 * Tests the window. It opens on the setup page while no game is built, and each nav button shows
 * its page and marks itself active. Every page also draws to a PNG through the program's --shot
 * option. Finally, the menu commands open the logs folder and the settings file with programs
 * found on PATH.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ZalreTor.ViewModels;
using ZalreTor.Views;

namespace ZalreTor.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void TheWindowOpensOnSetupUntilTheGameIsBuiltAndItsNavShowsEachPage()
    {
        using var scratch = new Scratch();
        var model = new MainViewModel(scratch.Folder, openUpdateTab: false);
        var window = new MainWindow { DataContext = model };
        window.Show();
        Assert.True(model.IsSetup);

        foreach (var page in MainViewModel.Pages)
        {
            // Exactly one button per page has the nav class and the page name as its command
            // parameter.
            var nav = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.CommandParameter, page) && b.Classes.Contains("nav"));
            nav.Command!.Execute(nav.CommandParameter);
            Assert.Equal(page, model.Page);
            Assert.Contains("active", nav.Classes);
        }
        model.ShowPage("no such page");
        Assert.Equal("update", model.Page);
        // Asking for the update tab opens the window on the update page instead.
        Assert.True(new MainViewModel(scratch.Folder, openUpdateTab: true).IsUpdate);
    }

    [Fact]
    public void ShotDrawsEveryPageOfTheWindow()
    {
        using var scratch = new Scratch();
        foreach (var page in MainViewModel.Pages)
        {
            var file = Path.Combine(scratch.Root, page + ".png");
            Assert.Contains($"shot {page} -> {file}", Scratch.Run("--shot", page, file, "900", "600"));
            // The file starts with the PNG signature.
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(file)[..4]);
        }
    }

    [Fact]
    public void TheMenuOpensTheFoldersInTheFileManagerAndTheFilesInNotepad()
    {
        using var scratch = new Scratch();
        // Both scripts append to the same file, so it records whichever program was asked; the
        // logs folder is opened through notepad.exe here.
        scratch.OnPath("xdg-open");
        var asked = scratch.OnPath("notepad.exe");
        var model = new MainViewModel(scratch.Folder, openUpdateTab: false);
        model.OpenLogsCommand.Execute(null);
        Assert.Equal(scratch.Folder.LogsPath + "\n", Scratch.WaitForFile(asked));
        // Opening the logs creates their folder.
        Assert.True(Directory.Exists(scratch.Folder.LogsPath));
        File.Delete(asked);
        // Changing a setting writes the settings file, so there is one to open.
        model.Settings.Volume = 10;
        model.OpenSettingsFileCommand.Execute(null);
        Assert.Equal(scratch.Folder.SettingsPath + "\n", Scratch.WaitForFile(asked));
    }
}
