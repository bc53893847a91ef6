"""A stand-in for the builder's garvalia_setup.py, which the settings program runs to set the game up.

`--data DATA --disc DISC` reads the disc image (printing "N/M sectors" as it goes) and writes the game's boot file to
DATA/game/SLUS_207.87; without --disc it uses the disc already read there. Then it prints the lines the real build
prints at each stage (the recompiler's sentence, cmake's "-- " lines, ninja's "[N/M]" lines) and writes a stand-in
game exe, a shell script, to DATA/"GARVALIA Recompiled.exe". Wrong input gives a reason on stderr and exit code 1.
"""
import argparse
import os
import sys
import time

import prepare_disc

# Each stage line waits this long, so a person watching the page sees it move.
PAUSE = 0.1

GAME = """#!/bin/sh
# A stand-in for the built game: it says it started, and with what, then stays a little while.
echo "GARVALIA Recompiled (stand-in) started in $PWD with $*"
sleep 5
"""


def fail(reason):
    print(reason, file=sys.stderr)
    sys.exit(1)


def read_disc(disc, elf):
    """Reads the whole image, as the real one does, keeping the boot file's bytes."""
    first, size = prepare_disc.boot_file(disc)
    total = max(1, os.path.getsize(disc) // prepare_disc.SECTOR)
    chunk = max(1, total // 8)
    boot = bytearray()
    with open(disc, "rb") as image:
        for start in range(0, total, chunk):
            data = image.read(chunk * prepare_disc.SECTOR)
            end = start + len(data) // prepare_disc.SECTOR
            # The part of the boot file that lies in this chunk.
            low, high = max(first, start), min(first + (size + prepare_disc.SECTOR - 1) // prepare_disc.SECTOR, end)
            if low < high:
                boot += data[(low - start) * prepare_disc.SECTOR:(high - start) * prepare_disc.SECTOR]
            print(f"{end}/{total} sectors")
            time.sleep(PAUSE)
    boot = bytes(boot[:size])
    if not boot.startswith(b"\x7fELF"):
        raise ValueError(f"{prepare_disc.BOOT} on this disc isn't a PS2 program; the image may be damaged.")
    with open(elf, "wb") as out:
        out.write(boot)


def main():
    parser = argparse.ArgumentParser(description="Sets the game up from a disc image.")
    parser.add_argument("--data", required=True)
    parser.add_argument("--disc")
    args = parser.parse_args()
    game = os.path.join(args.data, "game")
    elf = os.path.join(game, prepare_disc.BOOT)
    os.makedirs(game, exist_ok=True)
    if args.disc:
        try:
            read_disc(args.disc, elf)
        except (OSError, ValueError) as error:
            fail(str(error))
    elif os.path.exists(elf):
        print("the disc is already prepared")
    else:
        fail("No disc has been read yet: give the setup a disc image with --disc.")

    with open(elf, "rb") as program:
        code = program.read()
    for percent in (0, 50, 100):
        print(f"Turning the game's code into C++ -> {percent}%")
        time.sleep(PAUSE)
    for line in ("-- The C++ compiler identification is the stand-in's", "-- Configuring done", "-- Generating done"):
        print(line)
        time.sleep(PAUSE)
    # One part to build for every 64 bytes of the game's code, as the recompiler splits it.
    parts = max(1, (len(code) + 63) // 64)
    for part in range(1, parts + 1):
        print(f"[{part}/{parts}] Building CXX object part_{part}.cpp.obj")
        time.sleep(PAUSE)

    exe = os.path.join(args.data, "GARVALIA Recompiled.exe")
    with open(exe, "w") as out:
        out.write(GAME)
    os.chmod(exe, 0o755)
    print("the game is built: " + exe)
    return 0


if __name__ == "__main__":
    sys.exit(main())
