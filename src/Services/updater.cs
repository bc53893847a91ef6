using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalreTor.Services;

/// <summary>
/// The game's settings file, a line-based file with sections. Load reads it; Save writes the values held here back
/// into it.
/// </summary>
public sealed class GameSettings
{
    public string Mode = "fullscreen";               // "window", "borderless" (a frameless window) or "fullscreen"
    public int Screen = 1;                            // which screen: 1 = the main one
    public bool Maximised = true;                     // start maximised (window only)
    public int FullscreenWidth;                       // fullscreen resolution; 0 = the screen's own
    public int FullscreenHeight;
    public const int RefreshSmoothest = -1;           // fullscreen only: the screen's highest multiple of 60 Hz
    public const int RefreshScreens = 0;              // fullscreen only: the screen's own rate, no switch
    public const int RefreshAutomatic = -2;           // fullscreen only: the screen's own rate when it suits the game's 60, else the smoothest
    /// <summary>
    /// The file stores -1 as "smoothest" and -2 as "automatic". Any other value is written as a
    /// number in Hz.
    /// </summary>
    public int RefreshRate = RefreshAutomatic;
    public bool Vsync = true;                         // wait for the screen before showing each picture (no tearing)
    public bool ShowFps;                              // the frame-rate counter in the top-left corner (F1 in the game toggles it)
    public string Shape = "widescreen";              // display shape: "4:3", "widescreen" or "stretch"
    public string Renderer = "gpu";                   // "gpu" or "cpu"
    public int Scale = 16;                            // upscaling factor over the PS2: 1, 2, 4, 8 or 16
    public string Filter = "fsr";               // scaling filter: "fsr", "smooth" or "blocky"
    public int Sharpening = 75;                       // with "fsr": how sharp, 0-100
    public bool HighPoly = true;                      // the full-detail models in every match, not only where the PS2 shows simpler ones
    public bool Sharp2D = true;                       // the HUD, the text and the menus at a higher resolution too (as PCSX2 upscales them); false = as on the PS2
    public string Camera = "vendetta";               // the camera in matches: "vendetta" (the game's own), "nomercy" or "wk2"
    public int Volume = 100;                          // 0-100
    public bool Reverb = true;
    public bool Multitap = true;                      // up to 4 players (a multitap in port 2, as on the PS2); false = 2 controllers
    /// <summary>
    /// Each instance gets its own array. Save indexes 0 to 3, so the array must keep four items.
    /// </summary>
    public bool[] Vibration = { true, true, true, true };   // each player's controller vibrates (Xbox-style / XInput controllers)
    public int Keyboard;                              // which player the keyboard plays as (with their controller): 1-4, 0 = nobody
    public bool UnlockAll;                            // every wrestler, attire, arena and picture for every player, with or without a save. The save itself is not changed
    public bool CheckUpdates = true;                  // check for a new version when the game or the settings program starts

    public const string DefaultFile =
        "# The game's settings. A settings program writes this file; you can also edit it by hand.\n" +
        "# A switch set in the environment wins over a line here.\n" +
        "\n" +
        "[display]\n" +
        "mode = \"fullscreen\"      # \"window\", \"borderless\" (a frameless window the size of the screen) or \"fullscreen\"\n" +
        "screen = 1               # which screen: 1 = the main one\n" +
        "maximised = true         # start maximised (window only)\n" +
        "fullscreen_width = 0     # fullscreen resolution; 0 = the screen's own\n" +
        "fullscreen_height = 0\n" +
        "refresh_rate = \"automatic\" # fullscreen only: \"automatic\" (the screen's rate when it suits the game's 60 frames a\n" +
        "                         # second, else the smoothest rate it has), \"smoothest\" (the highest multiple of 60 Hz),\n" +
        "                         # 0 = the screen's own (no switch), or a number such as 60 or 120\n" +
        "vsync = true             # wait for the screen before showing each picture (no tearing)\n" +
        "show_fps = false         # the frame-rate counter in the top-left corner (F1 in the game toggles it)\n" +
        "shape = \"widescreen\"     # \"widescreen\" (matches at 16:9 with more of the arena; menus and movies 4:3),\n" +
        "                         # \"4:3\" (as on the PS2, bars at the sides) or \"stretch\" (fill the window)\n" +
        "\n" +
        "[graphics]\n" +
        "renderer = \"gpu\"         # \"gpu\" (the graphics card) or \"cpu\"\n" +
        "scale = 16               # how much sharper than the PS2: 1, 2, 4, 8 or 16 (16: four times its detail)\n" +
        "filter = \"fsr\"           # scaling to the window: \"fsr\", \"smooth\" or \"blocky\"\n" +
        "sharpening = 75          # 0-100, with \"fsr\"\n" +
        "sharp_2d = true          # the HUD, text and menus in the same detail as the 3-D (as PCSX2 upscales them); false = as on the PS2\n" +
        "high_poly = true         # every wrestler and arena at full detail in every match; false = as on the PS2\n" +
        "                         # (lower-detail wrestlers and arenas in 3- and 4-fighter matches)\n" +
        "camera = \"vendetta\"      # the camera in matches: \"vendetta\" (the game's own), \"nomercy\" (WWF No Mercy's\n" +
        "                         # style) or \"wk2\" (Wrestle Kingdom 2's style)\n" +
        "\n" +
        "[sound]\n" +
        "volume = 100             # 0-100\n" +
        "reverb = true            # the echo the PS2's sound chip adds in matches\n" +
        "\n" +
        "[controls]\n" +
        "multitap = true          # up to 4 players (a multitap in port 2, as on the PS2); false = 2 controllers\n" +
        "vibration_1 = true       # each player's controller vibrates (Xbox-style / XInput controllers)\n" +
        "vibration_2 = true\n" +
        "vibration_3 = true\n" +
        "vibration_4 = true\n" +
        "keyboard = 0             # which player the keyboard plays as (with their controller): 1-4, 0 = nobody\n" +
        "\n" +
        "[gameplay]\n" +
        "unlock_all = false       # every wrestler, attire, arena and picture for every player, with or without a save.\n" +
        "                         # The save itself is not changed (false = what the save has unlocked)\n" +
        "\n" +
        "[updates]\n" +
        "check_on_open = true     # check for a new version when the game or the settings program starts\n";

    /// Reads the file; tolerant by design -- an unknown key, a missing one or a value of the wrong kind keeps that
    /// setting's default.
    public static GameSettings Load(string path)
    {
        var s = new GameSettings();
        // A missing file gives the field defaults, and nothing is created. DefaultFile holds the
        // same values, so a fresh file reads back as these defaults.
        if (!File.Exists(path)) return s;
        // A key with a value Load rejects still overwrites nothing, and the value set by an
        // earlier line or the default stays.
        foreach (var (key, value) in Parse(File.ReadAllLines(path)))
            switch (key)
            {
                // OneOf returns the word from its own list, so "Window" is stored and later
                // written as "window".
                case "display.mode": s.Mode = OneOf(value, s.Mode, "window", "borderless", "fullscreen"); break;
                case "display.screen": s.Screen = Int(value, s.Screen, 1, 16); break;
                case "display.maximised": s.Maximised = Bool(value, s.Maximised); break;
                case "display.fullscreen_width": s.FullscreenWidth = Int(value, s.FullscreenWidth, 0, 16384); break;
                case "display.fullscreen_height": s.FullscreenHeight = Int(value, s.FullscreenHeight, 0, 16384); break;
                case "display.refresh_rate":
                    // The quotes were already removed by Parse, so "automatic" and automatic both
                    // match. The minimum of 0 means -1 and -2 can only come from these words,
                    // never from a number in the file.
                    s.RefreshRate = value.Equals("smoothest", StringComparison.OrdinalIgnoreCase) ? RefreshSmoothest
                        : value.Equals("automatic", StringComparison.OrdinalIgnoreCase) ? RefreshAutomatic
                        : Int(value, s.RefreshRate, 0, 1000);
                    break;
                case "display.vsync": s.Vsync = Bool(value, s.Vsync); break;
                case "display.show_fps": s.ShowFps = Bool(value, s.ShowFps); break;
                case "display.shape": s.Shape = OneOf(value, s.Shape, "4:3", "stretch", "widescreen"); break;
                case "graphics.renderer": s.Renderer = OneOf(value, s.Renderer, "gpu", "cpu"); break;
                case "graphics.scale":
                    // The range check comes first, then only powers of two are kept. For example,
                    // 3 or 12 keeps the previous scale.
                    int scale = Int(value, s.Scale, 1, 16);
                    s.Scale = scale is 1 or 2 or 4 or 8 or 16 ? scale : s.Scale; break;
                case "graphics.filter": s.Filter = OneOf(value, s.Filter, "fsr", "smooth", "blocky"); break;
                case "graphics.sharpening": s.Sharpening = Int(value, s.Sharpening, 0, 100); break;
                case "graphics.high_poly": s.HighPoly = Bool(value, s.HighPoly); break;
                case "graphics.sharp_2d": s.Sharp2D = Bool(value, s.Sharp2D); break;
                case "graphics.camera": s.Camera = OneOf(value, s.Camera, "vendetta", "nomercy", "wk2"); break;
                case "sound.volume": s.Volume = Int(value, s.Volume, 0, 100); break;
                case "sound.reverb": s.Reverb = Bool(value, s.Reverb); break;
                case "controls.multitap": s.Multitap = Bool(value, s.Multitap); break;
                case "controls.vibration_1": s.Vibration[0] = Bool(value, s.Vibration[0]); break;
                case "controls.vibration_2": s.Vibration[1] = Bool(value, s.Vibration[1]); break;
                case "controls.vibration_3": s.Vibration[2] = Bool(value, s.Vibration[2]); break;
                case "controls.vibration_4": s.Vibration[3] = Bool(value, s.Vibration[3]); break;
                case "controls.keyboard": s.Keyboard = Int(value, s.Keyboard, 0, 4); break;
                case "gameplay.unlock_all": s.UnlockAll = Bool(value, s.UnlockAll); break;
                case "updates.check_on_open": s.CheckUpdates = Bool(value, s.CheckUpdates); break;
            }
        return s;
    }

    /// Writes the file, keeping the file's comments and layout: each setting's line is replaced in place, and a
    /// setting the file does not have yet is appended to its section (the section itself, if it is missing too). A
    /// value set in the file this program does not have at all stays where it is.
    public void Save(string path)
    {
        // "\r\n" is folded to "\n", and the file is written back with "\n" endings. A missing file
        // starts from DefaultFile, so a new file gets its comments.
        var lines = (File.Exists(path) ? File.ReadAllText(path) : DefaultFile)
            .Replace("\r\n", "\n").Split('\n').ToList();
        // Splitting text that ends in "\n" leaves an empty last item. Without this removal, the
        // join below would add one more blank line on every save.
        if (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);
        // Missing keys are appended in this order, each after the one added before it.
        var values = new (string section, string key, string value)[]
        {
            ("display", "mode", Quote(Mode)), ("display", "screen", Screen.ToString(CultureInfo.InvariantCulture)),
            ("display", "maximised", Maximised ? "true" : "false"),
            ("display", "fullscreen_width", FullscreenWidth.ToString(CultureInfo.InvariantCulture)),
            ("display", "fullscreen_height", FullscreenHeight.ToString(CultureInfo.InvariantCulture)),
            ("display", "refresh_rate", RefreshRate == RefreshSmoothest ? Quote("smoothest")
                    : RefreshRate == RefreshAutomatic ? Quote("automatic")
                    : RefreshRate.ToString(CultureInfo.InvariantCulture)),
            ("display", "vsync", Vsync ? "true" : "false"), ("display", "show_fps", ShowFps ? "true" : "false"),
            ("display", "shape", Quote(Shape)),
            ("graphics", "renderer", Quote(Renderer)), ("graphics", "scale", Scale.ToString(CultureInfo.InvariantCulture)),
            ("graphics", "filter", Quote(Filter)),
            ("graphics", "sharpening", Sharpening.ToString(CultureInfo.InvariantCulture)),
            ("graphics", "sharp_2d", Sharp2D ? "true" : "false"),
            ("graphics", "high_poly", HighPoly ? "true" : "false"), ("graphics", "camera", Quote(Camera)),
            ("sound", "volume", Volume.ToString(CultureInfo.InvariantCulture)),
            ("sound", "reverb", Reverb ? "true" : "false"),
            ("controls", "multitap", Multitap ? "true" : "false"),
            ("controls", "vibration_1", Vibration[0] ? "true" : "false"),
            ("controls", "vibration_2", Vibration[1] ? "true" : "false"),
            ("controls", "vibration_3", Vibration[2] ? "true" : "false"),
            ("controls", "vibration_4", Vibration[3] ? "true" : "false"),
            ("controls", "keyboard", Keyboard.ToString(CultureInfo.InvariantCulture)),
            ("gameplay", "unlock_all", UnlockAll ? "true" : "false"),
            ("updates", "check_on_open", CheckUpdates ? "true" : "false"),
        };
        foreach (var (section, key, value) in values) SetLine(lines, section, key, value);
        var text = string.Join("\n", lines) + "\n";
        var temp = path + ".new";
        // The full text is written to a side file first. Move then replaces the file in one step,
        // so a failed write leaves the old file as it was.
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, path, true);
    }

    /// <summary>The file's key/value pairs, with the section each line is in as part of the key: "graphics.scale".</summary>
    private static IEnumerable<(string key, string value)> Parse(IEnumerable<string> lines)
    {
        var section = "";
        foreach (var rawLine in lines)
        {
            var line = StripComment(rawLine).Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Lower-cased and trimmed, so "[ Display ]" matches the "display." keys in Load.
                section = line[1..^1].Trim().ToLowerInvariant();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            // Keys are matched in any case. A key above every section header has no prefix and so
            // matches no setting in Load.
            var key = line[..eq].Trim().ToLowerInvariant();
            var value = line[(eq + 1)..].Trim();
            // Quotes are removed only when the value both starts and ends with one. Values that
            // are not strings are read unquoted.
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
            // Every line is yielded, duplicates too. Load handles them in file order, so the last
            // one wins.
            yield return (section.Length == 0 ? key : section + "." + key, value);
        }
    }

    /// <summary>A line's text with a trailing comment removed -- a "#" inside quotes (a file name, say) is not one.</summary>
    private static string StripComment(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            // Every quote toggles the state. After an odd number of quotes, the rest of the line
            // is never treated as a comment.
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == '#' && !quoted) return line[..i];
        }
        return line;
    }

    /// <summary>
    /// Replaces the value of key in section, keeping the line's own spacing before the end of the line -- and
    /// adds the key to the section, or the section to the file, when it is not there.
    /// </summary>
    private static void SetLine(List<string> lines, string section, string key, string value)
    {
        var current = "";
        bool found = false;
        int sectionEnd = -1;                                   // the line of the section's last key, for an appended key
        for (int i = 0; i < lines.Count; i++)
        {
            var trimmed = StripComment(lines[i]).Trim();
            // Section names are compared trimmed and lower-cased, as Parse reads them. A section
            // that appears twice is searched in both places: every matching key is replaced, since
            // Load takes the last one, and a new key goes after the last key of the last occurrence.
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']')) { current = trimmed[1..^1].Trim().ToLowerInvariant(); continue; }
            if (current != section) continue;
            // Only lines with a key count, because a comment-only line strips to nothing. An
            // appended key therefore lands after the section's last key, ahead of its trailing
            // comments and blank lines.
            if (trimmed.Length > 0) sectionEnd = i;
            int eq = trimmed.IndexOf('=');
            if (eq < 0 || !trimmed[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            var line = lines[i];
            // This is the same "=" the trimmed text found, because a "#" before it would have left
            // no "=" in the trimmed text. Indexes into the raw line and into StripComment(line)
            // agree, since the stripped text is a prefix of the raw line.
            int after = line.IndexOf('=') + 1;                 // after the "="
            while (after < line.Length && line[after] == ' ') after++;
            var old = StripComment(line)[after..].TrimEnd();   // the value, without the spaces after it and the comment
            // Everything after the value: the spaces before the comment, and the comment itself.
            var spacing = line[(after + old.Length)..];
            // Keeps a following comment in its column. For example, old "16" becoming "4" gives
            // one more space, and "4" becoming "16" gives one fewer. At least one space always
            // remains, so a longer value never runs into the "#".
            if (spacing.StartsWith(' ') && value.Length != old.Length)
            {
                int spaces = spacing.Length - spacing.TrimStart(' ').Length;
                spacing = new string(' ', Math.Max(1, spaces + old.Length - value.Length)) + spacing.TrimStart(' ');
            }
            // Only the value changes; the key's spelling, the spacing around "=" and the comment
            // stay as they were.
            lines[i] = line[..after] + value + spacing;
            found = true;
        }
        if (found) return;
        // No key of this section was seen, so the section is treated as missing. A header with no
        // keys under it gets a second header at the end of the file.
        if (sectionEnd < 0)                                    // a section the file does not have at all
        {
            // A blank line separates the new section from the one before it, unless the file
            // already ends with one.
            if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
            lines.Add("[" + section + "]");
            lines.Add(key + " = " + value);
        }
        else lines.Insert(sectionEnd + 1, key + " = " + value);
    }

    /// <summary>
    /// The text is wrapped as it is. Parse strips one pair of quotes back off.
    /// </summary>
    private static string Quote(string text) => "\"" + text + "\"";

    /// <summary>The word in words equal to value (any case), else fallback.</summary>
    private static string OneOf(string value, string fallback, params string[] words)
        => words.FirstOrDefault(w => w.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? fallback;

    /// <summary>The integer in value, else fallback when it is not one or is out of range.</summary>
    private static int Int(string value, int fallback, int min, int max)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= min && n <= max ? n : fallback;

    /// <summary>The literal true or false in value (any case), else fallback.</summary>
    private static bool Bool(string value, bool fallback)
        => value.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
         : value.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : fallback;
}

/// <summary>One release of the game: its version, tag, notes, page, download, the download's size and its checksum.</summary>
public sealed record Release(Version Version, string Tag, string Notes, string PageUrl, string ZipUrl, long ZipSize, string? Sha256);

/// <summary>A failure while updating; Kind says what kind of failure it was.</summary>
public sealed class UpdateException(string kind, string message) : Exception(message)
{
    public string Kind { get; } = kind;
}

/// <summary>An update's record: the versions it goes from and to, its release, its state and the files it has touched.</summary>
public sealed class UpdateJournal
{
    /// <summary>
    /// Every string starts empty rather than null, so a journal with fields absent still has values
    /// to compare.
    /// </summary>
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Notes { get; set; } = "";
    public string PageUrl { get; set; } = "";
    public string State { get; set; } = "";
    public string FailKind { get; set; } = "";
    public string FailReason { get; set; } = "";
    public List<UpdateEntry> Entries { get; set; } = new();
}

public sealed class UpdateEntry
{
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "";
}
