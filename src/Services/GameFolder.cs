using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalreTor.Services;

/// <summary>
/// The game folder tree - the builder's <c>files\</c> data folder, or a portable folder holding the game directly - and what's
/// in it: the game's files, the saves, the logs and the built game exe.
/// </summary>
public sealed class GameFolder
{
    public const string Serial = "SLUS-20787", DataFolder = "files";
    const int AsfwAny = -1;
    public const string GameExeName = "GARVALIA Recompiled.exe", RetailExeName = "WWE SmackDown! Here Comes the Pain.exe";
    public const string AlreadyRunning = "The game is already running.";
    static readonly string[] GameProcessNames = ["GARVALIA Recompiled", "WWE SmackDown! Here Comes the Pain", "ps2EntryRunner"];

    public string Root { get; }          // the builder's folder
    public string Data { get; }          // the builder's data folder, or the builder folder for a portable setup

    public string SettingsPath => Path.Combine(Data, "game", "settings.toml");
    public string ElfPath => Path.Combine(Data, "game", "SLUS_207.87");
    public string SavesPath => Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "", "Documents", "GARVALIA");
    public string LogsPath => Path.Combine(Data, "logs");
    public bool HasGame => File.Exists(ElfPath);
    public bool HasContentPack => File.Exists(Path.Combine(Data, "game", "HOST_MEDIA.txt")) && Directory.Exists(Path.Combine(Data, "game", "MODS"));
    public bool HasCommentaryPack => File.Exists(Path.Combine(Data, "game", "BGM", "FINKEL.afs"));
    public bool HasSave => Directory.Exists(Path.Combine(SavesPath, "BASLUS-20787SD5"));

    /// <summary>The game's exe - of the known build outputs that exist, the most recently written one. Null if none is built.</summary>
    public string? GameExe => new[]
        {
            Path.Combine(Data, GameExeName),
            Path.Combine(Data, "game", RetailExeName),
            Path.Combine(Data, "game", "ps2EntryRunner.exe"),
            Path.Combine(Data, "PS2Recomp", "out", "fast", "ps2xRuntime", "ps2EntryRunner.exe"),
            Path.Combine(Data, "PS2Recomp", "out", "runtime", "ps2xRuntime", "ps2EntryRunner.exe"),
        }
        .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc)
        .FirstOrDefault();

    GameFolder(string root, string data) => (Root, Data) = (root, data);

    /// <summary>The folder the builder's scripts run from and run in - the extracted source when there is one, else the data folder.</summary>
    public string SourceRoot => Directory.Exists(Path.Combine(Data, "source", "tools")) ? Path.Combine(Data, "source") : Data;
    /// <summary>
    /// Without a bundled interpreter, this relies on whatever "python" resolves to on PATH.
    /// </summary>
    public string PythonExe => File.Exists(Path.Combine(Data, "python", "python.exe")) ? Path.Combine(Data, "python", "python.exe") : "python";
    /// <summary>The setup script that builds the game from a disc.</summary>
    public string SetupScript => Path.Combine(SourceRoot, "tools", "garvalia_setup.py");
    /// <summary>
    /// Setup is needed when either the disc's files or a built exe is missing.
    /// </summary>
    public bool NeedsSetup => !HasGame || GameExe == null;
    public double FreeSpaceGb
    {
        // Decimal gigabytes, e.g. 50,000,000,000 free bytes gives 50. It is -1 when the drive
        // can't be queried.
        get { try { return new DriveInfo(Path.GetPathRoot(Root)!).AvailableFreeSpace / 1e9; } catch { return -1; } }
    }

    /// <summary>Whether <paramref name="disc"/> reads as the game's disc - the builder's own check, in a process of its own.
    /// Null, or the reason it doesn't.</summary>
    public async Task<string?> CheckDiscAsync(string disc)
    {
        var start = PythonStart(Path.Combine(SourceRoot, "tools", "prepare_disc.py"), "--check", disc);
        try
        {
            using var process = Process.Start(start)!;
            // Both streams are read at once, so a full error pipe cannot stall the script while this
            // side waits for the end of its output.
            var errorsRead = process.StandardError.ReadToEndAsync();
            var output = await process.StandardOutput.ReadToEndAsync();
            var errors = await errorsRead;
            await process.WaitForExitAsync();
            // Success needs both a zero exit code and the "ok" line naming the serial; either
            // alone counts as a failed check.
            if (process.ExitCode == 0 && output.Contains("ok " + Serial)) return null;
            var last = "";
            // The last non-empty line of the error output is taken as the reason, since that is
            // usually where the final error is reported.
            foreach (var line in errors.Trim().Split('\n'))
            {
                var text = line.Trim();
                if (text.Length > 0) last = text;
            }
            return last.Length > 0 ? last : "This file couldn't be read as a disc.";
        }
        catch (Exception ex)         // python missing, interrupted - not the disc's fault
        {
            return "Couldn't check the disc: " + ex.Message;
        }
    }

    /// <summary>The setup script's start info, with the disc when one is given.</summary>
    public ProcessStartInfo SetupStart(string? disc = null)
        => disc != null ? PythonStart(SetupScript, "--data", Data, "--disc", disc) : PythonStart(SetupScript, "--data", Data);

    public static StreamWriter OpenRunLog(string path)
    {
        // A missing log, or one over 20 MB (20,000,000 bytes), is started fresh. Otherwise each
        // run is appended after a blank line and its own header.
        var rotate = !File.Exists(path) || new FileInfo(path).Length > 20_000_000;
        var writer = new StreamWriter(path, append: !rotate) { AutoFlush = true };
        if (!rotate) writer.WriteLine();
        writer.WriteLine($"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss}, version {Updater.CurrentText} =====");
        return writer;
    }

    ProcessStartInfo PythonStart(string script, params string[] args)
    {
        var start = new ProcessStartInfo(PythonExe)
        {
            WorkingDirectory = SourceRoot, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // Unbuffered Python output, so lines arrive as the script writes them rather than at exit.
        start.ArgumentList.Add("-u");
        start.ArgumentList.Add(script);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Makes Python write UTF-8 to match the decoding set on both redirected streams above.
        start.Environment["PYTHONIOENCODING"] = "utf-8";
        return start;
    }

    /// <summary>Shortcuts to the game and this program: the game's shortcut in the builder folder when the data lives apart from
    /// it, and both on the desktop when asked. Null, or the reason they couldn't be made.</summary>
    public string? CreateShortcuts(bool desktop, string? folder = null)
    {
        // This fallback name is only used when the running exe's path is unavailable.
        var self = Environment.ProcessPath ?? Path.Combine(Root, Updater.ProgramName);
        try
        {
            var game = GameExe;
            // The extra shortcut is only made when the data sits apart from the builder folder; in
            // a portable setup both are the same folder.
            if (game != null && Data != Root) Shortcut(Path.Combine(Root, "GARVALIA Recompiled.lnk"), game, Data, self);
        }
        catch (Exception ex) { return "Couldn't make the game's shortcut in this folder: " + ex.Message; }
        if (!desktop) return null;
        try
        {
            var onDesktop = folder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var game = GameExe;
            if (game != null) Shortcut(Path.Combine(onDesktop, "GARVALIA Recompiled.lnk"), game, Data, self);
            Shortcut(Path.Combine(onDesktop, "GARVALIA Recompiled Settings.lnk"), self, Root, self);
            return null;
        }
        catch (Exception ex) { return "Couldn't make the desktop shortcuts: " + ex.Message; }
    }

    static void Shortcut(string link, string target, string startIn, string icon)
    {
        // Shortcuts go through the Windows Script Host COM object. Failures surface as exceptions
        // that the callers turn into messages.
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("no WScript.Shell");
        dynamic shell = Activator.CreateInstance(type)!;
        var shortcut = shell.CreateShortcut(link);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = startIn;
        // ",0" picks the first icon in the file, so every shortcut shows this program's icon.
        shortcut.IconLocation = icon + ",0";
        shortcut.Save();
    }

    /// <summary>
    /// Process names are given without ".exe", as GetProcessesByName expects. Only the count
    /// matters, so each handle is disposed at once.
    /// </summary>
    public static bool IsGameRunning() => GameProcessNames.Any(name =>
    {
        var processes = Process.GetProcessesByName(name);
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    });

    public static GameFolder Find()
    {
        // a root handed over through the environment wins
        var requested = Environment.GetEnvironmentVariable("GARVALIA_LAUNCHER_ROOT");
        // The override is ignored unless it names an existing folder.
        if (!string.IsNullOrEmpty(requested) && Directory.Exists(requested))
            return At(Path.GetFullPath(requested));
        var start = new DirectoryInfo(AppContext.BaseDirectory);
        for (var dir = start; dir != null; dir = dir.Parent)
        {
            var data = Path.Combine(dir.FullName, DataFolder);
            // At each level, the builder layout is tested before the portable one. Walking upward
            // means the nearest match to this program wins.
            if (Directory.Exists(Path.Combine(data, "source", "tools")) || File.Exists(Path.Combine(data, "game", "SLUS_207.87")))
                return new GameFolder(dir.FullName, data);          // the builder's folder, with its data folder
            if (File.Exists(Path.Combine(dir.FullName, "game", "SLUS_207.87")) || File.Exists(Path.Combine(dir.FullName, "settings.toml")))
                return new GameFolder(dir.FullName, dir.FullName);  // a portable setup - the game and its settings together
        }
        // With nothing found, the program's own folder is used. Its "files" subfolder becomes the
        // data folder when present.
        return At(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    }

    static GameFolder At(string folder)
    {
        var data = Path.Combine(folder, DataFolder);
        return new GameFolder(folder, Directory.Exists(data) ? data : folder);
    }

    /// <summary>Starts the game in its own window, from the game folder, with the disc's executable name as its argument.
    /// Null, or the reason it couldn't be started.</summary>
    public string? Play(out Process? game)
    {
        game = null;
        var exe = GameExe;
        if (exe == null) return "The game isn't built yet.";
        if (!HasGame) return $"The game's files from your disc aren't here ({ElfPath}).";
        // one copy at a time
        if (IsGameRunning()) return AlreadyRunning;
        Directory.CreateDirectory(LogsPath);
        // -1 lets any process, including the game about to start, bring its window to the
        // foreground even though this program launched it.
        AllowSetForegroundWindow(AsfwAny);
        // The argument is a bare file name, so it resolves against the working directory,
        // Data\game.
        game = Process.Start(new ProcessStartInfo(exe, "SLUS_207.87")
        {
            WorkingDirectory = Path.Combine(Data, "game"),
            UseShellExecute = true,         // its own window and icon
        });
        return null;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>Opens a web address, or a folder in Explorer - creating the folder first when it isn't there yet.</summary>
    public static void Open(string pathOrUrl)
    {
        // Anything not starting with "http" is treated as a folder and created if absent.
        if (!pathOrUrl.StartsWith("http") && !Directory.Exists(pathOrUrl)) Directory.CreateDirectory(pathOrUrl);
        Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
    }

    /// <summary>Opens the file in Notepad, so it doesn't matter whether the person has a text editor at all.</summary>
    public static void OpenText(string path)
    {
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{path}\"") { UseShellExecute = true });
    }
}
