using CommunityToolkit.Mvvm.ComponentModel;
using ZalreTor.Services;

namespace ZalreTor.ViewModels;

/// <summary>A refresh rate the person can pick: its words, and the value settings.toml stores for it.</summary>
public sealed record RefreshChoice(string Label, int Value);

/// <summary>A fullscreen resolution the person can pick; 0 × 0 is the screen's own.</summary>
public sealed record ResolutionChoice(string Label, int Width, int Height);

/// <summary>
/// The settings page. Every property reads and writes the loaded <see cref="GameSettings"/>, and every change is saved
/// to settings.toml at once: the page has no save button, so nothing a person changes can be left unsaved.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    // The words each index stands for, in the order the pages show them.
    static readonly string[] Modes = ["window", "borderless", "fullscreen"];
    static readonly string[] Shapes = ["4:3", "widescreen", "stretch"];
    static readonly string[] Renderers = ["gpu", "cpu"];
    static readonly int[] Scales = [1, 2, 4, 8, 16];
    static readonly string[] Filters = ["fsr", "smooth", "blocky"];
    static readonly string[] Cameras = ["vendetta", "nomercy", "wk2"];

    readonly GameSettings _settings;
    readonly string _path;

    public SettingsViewModel(string path)
    {
        _path = path;
        _settings = GameSettings.Load(path);
        Screens = Displays.Screens();
    }

    public IReadOnlyList<DisplayScreen> Screens { get; }
    [ObservableProperty] private string _status = "";

    public int ModeIndex { get => Array.IndexOf(Modes, _settings.Mode); set => Set(ModeIndex, value, (s, v) => s.Mode = Modes[v]); }
    public bool IsFullscreen => _settings.Mode == "fullscreen";
    public bool IsWindow => _settings.Mode == "window";

    public DisplayScreen? Screen
    {
        get => Screens.FirstOrDefault(s => s.Number == _settings.Screen);
        set
        {
            // A list that is being refilled hands back null for a moment; that is no choice of the person's.
            if (value == null || !Set(_settings.Screen, value.Number, (s, v) => s.Screen = v)) return;
            OnPropertyChanged(nameof(ResolutionChoices));
            OnPropertyChanged(nameof(Resolution));
            OnPropertyChanged(nameof(RefreshChoices));
            OnPropertyChanged(nameof(Refresh));
        }
    }

    public bool Maximised { get => _settings.Maximised; set => Set(_settings.Maximised, value, (s, v) => s.Maximised = v); }

    /// <summary>The screen's own size first, then every size the chosen screen has, the largest first.</summary>
    public IReadOnlyList<ResolutionChoice> ResolutionChoices =>
        new[] { new ResolutionChoice("The screen's own", 0, 0) }
            .Concat((Screen?.Modes ?? []).Select(m => (m.Width, m.Height)).Distinct()
                .OrderByDescending(m => m.Width * m.Height)
                .Select(m => new ResolutionChoice($"{m.Width} × {m.Height}", m.Width, m.Height)))
            .ToList();

    public ResolutionChoice? Resolution
    {
        get => ResolutionChoices.FirstOrDefault(c => c.Width == _settings.FullscreenWidth && c.Height == _settings.FullscreenHeight);
        set
        {
            if (value != null)
                Set((_settings.FullscreenWidth, _settings.FullscreenHeight), (value.Width, value.Height),
                    (s, v) => (s.FullscreenWidth, s.FullscreenHeight) = v);
        }
    }

    /// <summary>The file's words first, then the rates the chosen screen has, the fastest first.</summary>
    public IReadOnlyList<RefreshChoice> RefreshChoices =>
        new[]
        {
            new RefreshChoice("Automatic", GameSettings.RefreshAutomatic),
            new RefreshChoice("Smoothest", GameSettings.RefreshSmoothest),
            new RefreshChoice("The screen's own", GameSettings.RefreshScreens),
        }
        .Concat((Screen?.Modes ?? []).Select(m => m.Hz).Distinct().OrderByDescending(hz => hz)
            .Select(hz => new RefreshChoice($"{hz} Hz", hz)))
        .ToList();

    public RefreshChoice? Refresh
    {
        get => RefreshChoices.FirstOrDefault(c => c.Value == _settings.RefreshRate);
        set { if (value != null) Set(_settings.RefreshRate, value.Value, (s, v) => s.RefreshRate = v); }
    }

    public bool Vsync { get => _settings.Vsync; set => Set(_settings.Vsync, value, (s, v) => s.Vsync = v); }
    public bool ShowFps { get => _settings.ShowFps; set => Set(_settings.ShowFps, value, (s, v) => s.ShowFps = v); }
    public int ShapeIndex { get => Array.IndexOf(Shapes, _settings.Shape); set => Set(ShapeIndex, value, (s, v) => s.Shape = Shapes[v]); }
    public int RendererIndex { get => Array.IndexOf(Renderers, _settings.Renderer); set => Set(RendererIndex, value, (s, v) => s.Renderer = Renderers[v]); }
    public int ScaleIndex { get => Array.IndexOf(Scales, _settings.Scale); set => Set(ScaleIndex, value, (s, v) => s.Scale = Scales[v]); }
    public int FilterIndex { get => Array.IndexOf(Filters, _settings.Filter); set => Set(FilterIndex, value, (s, v) => s.Filter = Filters[v]); }
    public bool IsFsr => _settings.Filter == "fsr";
    public int Sharpening { get => _settings.Sharpening; set => Set(_settings.Sharpening, value, (s, v) => s.Sharpening = v); }
    public bool HighPoly { get => _settings.HighPoly; set => Set(_settings.HighPoly, value, (s, v) => s.HighPoly = v); }
    public bool Sharp2D { get => _settings.Sharp2D; set => Set(_settings.Sharp2D, value, (s, v) => s.Sharp2D = v); }
    public int CameraIndex { get => Array.IndexOf(Cameras, _settings.Camera); set => Set(CameraIndex, value, (s, v) => s.Camera = Cameras[v]); }
    public int Volume { get => _settings.Volume; set => Set(_settings.Volume, value, (s, v) => s.Volume = v); }
    public bool Reverb { get => _settings.Reverb; set => Set(_settings.Reverb, value, (s, v) => s.Reverb = v); }
    public bool Multitap { get => _settings.Multitap; set => Set(_settings.Multitap, value, (s, v) => s.Multitap = v); }
    public bool Vibration1 { get => _settings.Vibration[0]; set => Set(_settings.Vibration[0], value, (s, v) => s.Vibration[0] = v); }
    public bool Vibration2 { get => _settings.Vibration[1]; set => Set(_settings.Vibration[1], value, (s, v) => s.Vibration[1] = v); }
    public bool Vibration3 { get => _settings.Vibration[2]; set => Set(_settings.Vibration[2], value, (s, v) => s.Vibration[2] = v); }
    public bool Vibration4 { get => _settings.Vibration[3]; set => Set(_settings.Vibration[3], value, (s, v) => s.Vibration[3] = v); }
    /// <summary>0 = nobody, else the player the keyboard plays as.</summary>
    public int KeyboardIndex { get => _settings.Keyboard; set => Set(_settings.Keyboard, value, (s, v) => s.Keyboard = v); }
    public bool UnlockAll { get => _settings.UnlockAll; set => Set(_settings.UnlockAll, value, (s, v) => s.UnlockAll = v); }
    public bool CheckUpdates { get => _settings.CheckUpdates; set => Set(_settings.CheckUpdates, value, (s, v) => s.CheckUpdates = v); }

    public string SummaryWindow => _settings.Mode switch
    {
        "window" => _settings.Maximised ? "A window, maximised" : "A window",
        "borderless" => $"A borderless window on screen {_settings.Screen}",
        _ => $"Fullscreen on screen {_settings.Screen} at " +
             (Resolution is { Width: > 0 } r ? r.Label : "the screen's own size") +
             ", refresh rate: " + (Refresh?.Label ?? $"{_settings.RefreshRate} Hz"),
    };

    public string SummaryPicture =>
        $"{_settings.Scale}× the PS2's detail, {(_settings.Filter == "fsr" ? "FSR" : _settings.Filter)}, {_settings.Shape}, {_settings.Renderer.ToUpperInvariant()}";

    public string SummaryPlayers =>
        (_settings.Multitap ? "Up to 4 players" : "2 players") +
        (_settings.Keyboard > 0 ? $", the keyboard as player {_settings.Keyboard}" : "") +
        (_settings.UnlockAll ? ", everything unlocked" : "");

    /// <summary>
    /// Applies a change and saves it at once. A value equal to the one held changes nothing and writes nothing, so a
    /// view that binds the same value back does not rewrite the file. An index outside its list (a list that has
    /// nothing chosen gives -1) is no choice either.
    /// </summary>
    bool Set<T>(T old, T value, Action<GameSettings, T> apply, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (value is int index && name!.EndsWith("Index") && index < 0) return false;
        if (!SetProperty(old, value, _settings, apply, name)) return false;
        try
        {
            _settings.Save(_path);
            Status = "Saved to " + _path;
        }
        catch (Exception ex)
        {
            Status = "Couldn't save the settings: " + ex.Message;
        }
        // Any change may alter a summary or what the page shows beside it, so they are all announced again.
        foreach (var derived in new[] { nameof(SummaryWindow), nameof(SummaryPicture), nameof(SummaryPlayers),
                     nameof(IsFullscreen), nameof(IsWindow), nameof(IsFsr) })
            OnPropertyChanged(derived);
        return true;
    }
}
