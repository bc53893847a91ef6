using Avalonia;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using ZalreTor.ViewModels;
using ZalreTor.Views;

namespace ZalreTor;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Width and height are used only when both are given; with one, the defaults stand. A
        // value that is not a number throws from int.Parse.
        if (args.Length >= 3 && args[0] == "--shot")
        {
            Shot.Render(args[1], args[2],
                args.Length >= 5 ? int.Parse(args[3]) : 1120,
                args.Length >= 5 ? int.Parse(args[4]) : 700);
            return;
        }

        if (args.Length >= 2 && args[0] == "--selftest-shortcuts")
        {
            var desktop = args.Length < 3 || args[2] != "nodesktop";
            // A null result means the shortcuts were made; any other result is the message to
            // print.
            Console.WriteLine(Services.GameFolder.Find().CreateShortcuts(desktop, args[1]) ?? "made");
            return;
        }

        if (args.Length >= 1 && args[0] == "--selftest-update")
        {
            Environment.ExitCode = Shot.SelfTestUpdate().GetAwaiter().GetResult();
            return;
        }

        if (args.Length >= 2 && args[0] == "--selftest-progress")
        {
            var model = new UpdateViewModel(Services.GameFolder.Find(), () => false, () => { });
            foreach (var change in model.ReplayRebuild(File.ReadLines(args[1])))
                Console.WriteLine(change);
            return;
        }

        if (args.Length >= 1 && args[0] == "--selftest")
        {
            // Runs against the actual folder: writes, saves, and starts the real
            // game. Point GARVALIA_LAUNCHER_ROOT at a copy first.
            Shot.SelfTest(args.Length >= 2 && args[1] == "play");
            return;
        }

        UpdateViewModel.OpenOnUpdate = args.Contains("--update");
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

/// <summary>
/// Loads the real window into a headless Skia surface and saves one frame, so
/// the page layout can be looked at without putting a window on the screen.
/// A development tool: <c>--shot page file</c>.
/// </summary>
internal static class Shot
{
    public static void Render(string page, string path, int width, int height)
    {
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();

        var model = new MainViewModel(Services.GameFolder.Find(), openUpdateTab: true);
        model.ShowPage(page);
        var window = new MainWindow { DataContext = model, Width = width, Height = height };
        window.Show();

        // Frames after the dispatcher runs its jobs show the page filled in.
        for (var i = 0; i < 6; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.CaptureRenderedFrame();
        }
        // When no frame comes back, nothing is written, but the line below still prints.
        window.CaptureRenderedFrame()?.Save(path);
        Console.WriteLine("shot " + page + " -> " + path);
    }

    /// <summary>
    /// Runs the UI's own code path against the actual game folder, once:
    /// loads the file, changes everything, saves, and shows what became of
    /// it; and, with <paramref name="play"/>, starts the game and says whether
    /// it started. Writes and a launch are real, so this never runs unless
    /// asked for by name: <c>ZalreTor.exe --selftest</c>.
    /// </summary>
    public static void SelfTest(bool play)
    {
        // This stops the run before anything is loaded or written, because the writes below are
        // real.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GARVALIA_LAUNCHER_ROOT")))
        {
            Console.WriteLine("--selftest changes and saves settings: set GARVALIA_LAUNCHER_ROOT to a scratch copy of the folder first");
            return;
        }

        var folder = Services.GameFolder.Find();
        Console.WriteLine($"folder {folder.Root}; game {folder.HasGame}; exe {folder.GameExe ?? "none"}");

        if (play)
        {
            // Play returns null when the game started. The pid is blank if no process object came
            // back.
            Console.WriteLine("play: " + (folder.Play(out var process) ?? $"started (pid {process?.Id})"));
            return;
        }

        var model = new MainViewModel(folder, openUpdateTab: false);
        var settings = model.Settings;
        Console.WriteLine(
            $"loaded: mode {settings.ModeIndex}, screen {settings.Screen?.Label}, " +
            $"refresh {settings.Refresh?.Label}, scale {settings.ScaleIndex}");
        Console.WriteLine("refresh choices in fullscreen: " +
            string.Join(" | ", settings.RefreshChoices.Select(c => c.Label)));
        Console.WriteLine("resolution choices: " +
            string.Join(" | ", settings.ResolutionChoices.Take(6).Select(c => c.Label)));

        settings.ModeIndex = 2; // fullscreen from here on
        // This keeps the current refresh when no 60 choice exists.
        settings.Refresh = settings.RefreshChoices.FirstOrDefault(c => c.Value == 60) ?? settings.Refresh;
        settings.ScaleIndex = 2;
        settings.FilterIndex = 2;
        settings.Volume = 55;
        settings.Reverb = false;
        settings.ShapeIndex = 1;
        settings.Multitap = false;
        settings.Vibration3 = false;
        settings.UnlockAll = true;
        // There is no save call here. The file printed below shows what the property changes
        // themselves wrote.
        Console.WriteLine("status: " + settings.Status);
        Console.WriteLine($"summary: {settings.SummaryWindow} | {settings.SummaryPicture} | {settings.SummaryPlayers}");
        Console.WriteLine("--- settings.toml now:");
        Console.Write(File.ReadAllText(folder.SettingsPath));
    }

    public static async Task<int> SelfTestUpdate()
    {
        var folder = Services.GameFolder.Find();
        Console.WriteLine($"folder {folder.Root}; can update {Services.Updater.CanUpdate(folder)}; this version {Services.Updater.CurrentText}");
        try
        {
            var release = await Services.Updater.CheckAsync();
            Console.WriteLine(release is null
                ? "no release"
                : $"latest {release.Version} ({release.ZipSize} bytes, sha256 {release.Sha256 ?? "none"})");
            // Exit code 0 is returned when there is no release or nothing newer, and nothing is
            // downloaded.
            if (release is null || release.Version <= Services.Updater.Current)
                return 0;

            var zip = Services.Updater.ZipPath(folder);
            await Services.Updater.DownloadAsync(release, zip, (_, _) => { });
            Console.WriteLine("downloaded and checked");
            var replaced = Services.Updater.Apply(folder, zip, release, _ => { });
            var journal = Services.Updater.LoadJournal(folder);
            foreach (var entry in journal!.Entries)
                Console.WriteLine("  " + entry.Kind + " " + entry.Path);
            Console.WriteLine($"in place (journal: {journal.State}); this program replaced: {replaced}");
            using var rebuild = System.Diagnostics.Process.Start(folder.SetupStart());
            // All output, the error stream too, is read before waiting for exit, so a full pipe
            // cannot stall the child while this side waits.
            var errors = rebuild!.StandardError.ReadToEndAsync();
            var output = await rebuild.StandardOutput.ReadToEndAsync();
            await errors;
            await rebuild.WaitForExitAsync();
            Console.Write(output);
            if (rebuild.ExitCode == 0)
            {
                Services.Updater.Finish(folder);
                Console.WriteLine("rebuilt: the update is finished");
            }
            else
            {
                // RollBack runs before DeleteJournal because it works from the journal's entries.
                var undid = Services.Updater.RollBack(folder, journal);
                Services.Updater.DeleteJournal(folder);
                Console.WriteLine($"the rebuild failed: undone (this program put back: {undid})");
            }
            // A failed rebuild still returns 0. Only an UpdateException gives exit code 1.
            return 0;
        }
        catch (Services.UpdateException exception)
        {
            Console.WriteLine("stopped (" + exception.Kind + "): " + exception.Message);
            return 1;
        }
    }
}
