using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using ZalreTor.Services;

[assembly: AvaloniaTestApplication(typeof(ZalreTor.Tests.TestApp))]
// The tests point GARVALIA_LAUNCHER_ROOT, a setting of the whole process, at a folder of their own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalreTor.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>A game folder of the builder's layout in a temporary folder, which GameFolder.Find finds.</summary>
public sealed class Scratch : IDisposable
{
    public Scratch()
    {
        Root = Directory.CreateTempSubdirectory("zalretor-").FullName;
        Directory.CreateDirectory(Path.Combine(Data, "game"));
        Environment.SetEnvironmentVariable("GARVALIA_LAUNCHER_ROOT", Root);
    }

    public string Root { get; }
    public string Data => Path.Combine(Root, "files");
    public GameFolder Folder => GameFolder.Find();

    /// <summary>The repository's own folder, where stubs/ lies.</summary>
    public static string Repo
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>Writes an executable shell script, standing in for a program the code under test starts.</summary>
    public static string Script(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32("755", 8));
        return path;
    }

    /// <summary>Puts a stand-in for the named program first on PATH, which writes what it was asked to open to the
    /// returned file. Disposing the scratch folder takes PATH back.</summary>
    public string OnPath(string program)
    {
        var bin = Path.Combine(Root, "bin");
        var asked = Path.Combine(Root, "asked");
        Script(Path.Combine(bin, program), $"echo \"$1\" >> '{asked}'");
        _path ??= Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + _path);
        return asked;
    }

    string? _path;

    /// <summary>Copies the builder's stand-in scripts where GameFolder looks for them: the data folder's source/tools.</summary>
    public void AddTools()
    {
        var tools = Path.Combine(Data, "source", "tools");
        Directory.CreateDirectory(tools);
        foreach (var file in Directory.GetFiles(Path.Combine(Repo, "stubs", "tools"), "*.py"))
            File.Copy(file, Path.Combine(tools, Path.GetFileName(file)), true);
    }

    /// <summary>Makes an ISO 9660 disc image holding the given boot file, with genisoimage.</summary>
    public string MakeDisc(string name, byte[] boot)
    {
        var content = Path.Combine(Root, name + "-content");
        Directory.CreateDirectory(content);
        File.WriteAllBytes(Path.Combine(content, "SLUS_207.87"), boot);
        var image = Path.Combine(Root, name + ".iso");
        Process.Start("genisoimage", ["-quiet", "-o", image, content])!.WaitForExit();
        return image;
    }

    /// <summary>An installed copy that can be updated: the builder's scripts and a file of the old version's own, the
    /// copy's manifest of them, and a disc already read.</summary>
    public void Install()
    {
        AddTools();
        File.WriteAllText(Path.Combine(Data, "source", "tools", "old.txt"), "only in the old version");
        Python(Path.Combine(Repo, "stubs", "release_server.py"), "manifest", Root).WaitForExit();
        File.WriteAllBytes(Path.Combine(Data, "game", "SLUS_207.87"), [0x7f, (byte)'E', (byte)'L', (byte)'F']);
    }

    /// <summary>A newer release's folder: the stand-in scripts, one of them changed, and a file the old version lacks.
    /// Its setup script fails, after more warnings than a pipe holds, when <paramref name="failingSetup"/>.</summary>
    public string Release(bool failingSetup = false)
    {
        var tools = Path.Combine(Root, "release", "files", "source", "tools");
        Directory.CreateDirectory(tools);
        File.Copy(Path.Combine(Repo, "stubs", "tools", "prepare_disc.py"), Path.Combine(tools, "prepare_disc.py"));
        File.WriteAllText(Path.Combine(tools, "garvalia_setup.py"), failingSetup
            ? "import sys\nprint('warning: a slow step\\n' * 10000, file=sys.stderr)\n" +
              "print('this build needs a newer compiler', file=sys.stderr)\nsys.exit(1)\n"
            : File.ReadAllText(Path.Combine(Repo, "stubs", "tools", "garvalia_setup.py")) + "# the new version\n");
        File.WriteAllText(Path.Combine(tools, "NEWS.txt"), "what's new");
        return Path.Combine(Root, "release");
    }

    /// <summary>Serves a release from <paramref name="folder"/> with the stand-in release server, and points the
    /// updater at it. Disposing the result stops the server.</summary>
    public static IDisposable Serve(string folder, string tag, params string[] options)
    {
        var server = Python(Path.Combine(Repo, "stubs", "release_server.py"), ["serve", "--folder", folder, "--tag", tag, "--notes", "New things.", .. options]);
        Environment.SetEnvironmentVariable("GARVALIA_UPDATE_URL", server.StandardOutput.ReadLine());
        return new Stopper(server);
    }

    sealed class Stopper(Process server) : IDisposable
    {
        public void Dispose()
        {
            server.Kill();
            server.Dispose();
            Environment.SetEnvironmentVariable("GARVALIA_UPDATE_URL", null);
        }
    }

    static Process Python(string script, params string[] args)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(script);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    /// <summary>Runs the program itself, as a person would from the command line, and returns its output.</summary>
    public static string Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalreTor.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>Waits a little for a file that another process writes.</summary>
    public static string WaitForFile(string path)
    {
        for (var i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(50);
        Thread.Sleep(50);
        return File.ReadAllText(path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GARVALIA_LAUNCHER_ROOT", null);
        if (_path != null) Environment.SetEnvironmentVariable("PATH", _path);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
