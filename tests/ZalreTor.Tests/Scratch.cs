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
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
