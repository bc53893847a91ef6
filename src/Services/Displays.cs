using System.Runtime.InteropServices;

namespace ZalreTor.Services;

/// <summary>One screen as Windows reports it: its number as settings.toml counts them (1 = the main one), its label with
/// the mode it is in, and every mode it offers.</summary>
public sealed record DisplayScreen(int Number, string Label, IReadOnlyList<DisplayMode> Modes);

public sealed record DisplayMode(int Width, int Height, int Hz);

/// <summary>
/// The machine's screens, read through user32's display calls, the same library <see cref="GameFolder.Play"/> uses.
/// </summary>
public static class Displays
{
    const int AttachedToDesktop = 1, PrimaryDevice = 4, CurrentSettings = -1;

    /// <summary>The screens on the desktop, the main one first, so their numbers match the game's "screen = 1".</summary>
    public static IReadOnlyList<DisplayScreen> Screens()
    {
        var found = new List<(string Name, bool Primary)>();
        var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        for (var i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
        {
            if ((device.StateFlags & AttachedToDesktop) != 0)
                found.Add((device.DeviceName, (device.StateFlags & PrimaryDevice) != 0));
            device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        }
        var screens = new List<DisplayScreen>();
        foreach (var (name, _) in found.OrderByDescending(f => f.Primary))
        {
            var modes = new List<DisplayMode>();
            var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            for (var m = 0; EnumDisplaySettings(name, m, ref mode); m++)
                modes.Add(new DisplayMode(mode.PelsWidth, mode.PelsHeight, mode.DisplayFrequency));
            EnumDisplaySettings(name, CurrentSettings, ref mode);
            var number = screens.Count + 1;
            screens.Add(new DisplayScreen(number,
                $"Screen {number}{(number == 1 ? " (main)" : "")}: {mode.PelsWidth} × {mode.PelsHeight}, {mode.DisplayFrequency} Hz",
                modes.Distinct().ToList()));
        }
        return screens;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    // The display flavour of DEVMODEW: the printer fields only keep the layout in step.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool EnumDisplayDevices(string? device, int index, ref DisplayDevice info, int flags);

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DevMode info);
}
