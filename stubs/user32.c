/* A stand-in for Windows' user32, built on Linux as user32.dll.so beside the program (the .NET runtime finds
 * "user32.dll" under that name). It holds only the calls the program makes: AllowSetForegroundWindow, which Play
 * calls before starting the game, and the display calls the settings page reads the screens through. The machine
 * it stands in for has two screens, the main one second in the adapter order, each with a few modes. */
#include <stdint.h>
#include <string.h>

typedef uint16_t wchar16;

typedef struct {
    uint32_t cb;
    wchar16 DeviceName[32];
    wchar16 DeviceString[128];
    uint32_t StateFlags;
    wchar16 DeviceID[128];
    wchar16 DeviceKey[128];
} DISPLAY_DEVICEW;

typedef struct {
    wchar16 dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    wchar16 dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t rest[8];
} DEVMODEW;

typedef struct { uint32_t width, height, hz; } mode;

/* Each screen's modes, and which of them is in use. */
static const mode second_modes[] = {
    {1920, 1080, 60}, {1920, 1080, 120}, {1920, 1080, 144}, {1600, 900, 60}, {1280, 720, 60}, {1280, 720, 120},
};
static const mode main_modes[] = {
    {2560, 1440, 60}, {2560, 1440, 165}, {1920, 1080, 60}, {1920, 1080, 165}, {1280, 720, 60},
};
static const struct { const char *name, *label; uint32_t flags; const mode *modes; unsigned count, current; } screens[] = {
    {"\\\\.\\DISPLAY1", "Stand-in display adapter", 1, second_modes, 6, 1},
    {"\\\\.\\DISPLAY2", "Stand-in display adapter", 1 | 4, main_modes, 5, 1},
};

static void put(wchar16 *to, const char *from, size_t room)
{
    size_t i = 0;
    for (; from[i] && i + 1 < room; i++) to[i] = (unsigned char)from[i];
    to[i] = 0;
}

static int same(const wchar16 *a, const char *b)
{
    for (; *a && *b; a++, b++)
        if (*a != (unsigned char)*b) return 0;
    return *a == 0 && *b == 0;
}

int AllowSetForegroundWindow(int process_id)
{
    (void)process_id;
    return 1;
}

int EnumDisplayDevicesW(const wchar16 *device, uint32_t index, DISPLAY_DEVICEW *info, uint32_t flags)
{
    (void)flags;
    /* Only the adapters are listed; asking for the monitors of one finds none. */
    if (device != NULL || index >= sizeof screens / sizeof *screens) return 0;
    put(info->DeviceName, screens[index].name, 32);
    put(info->DeviceString, screens[index].label, 128);
    info->StateFlags = screens[index].flags;
    return 1;
}

int EnumDisplaySettingsW(const wchar16 *device, uint32_t mode_number, DEVMODEW *info)
{
    for (unsigned s = 0; s < sizeof screens / sizeof *screens; s++) {
        if (device == NULL || !same(device, screens[s].name)) continue;
        /* ENUM_CURRENT_SETTINGS is (DWORD)-1. */
        unsigned m = mode_number == 0xFFFFFFFFu ? screens[s].current : mode_number;
        if (m >= screens[s].count) return 0;
        put(info->dmDeviceName, screens[s].name, 32);
        info->dmBitsPerPel = 32;
        info->dmPelsWidth = screens[s].modes[m].width;
        info->dmPelsHeight = screens[s].modes[m].height;
        info->dmDisplayFrequency = screens[s].modes[m].hz;
        info->dmFields = 0x40000 | 0x80000 | 0x100000 | 0x400000;
        return 1;
    }
    return 0;
}
