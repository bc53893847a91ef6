"""A stand-in for the builder's prepare_disc.py, which the settings program runs to check a disc image.

It reads the image as ISO 9660, the format of a PS2 DVD, and accepts one whose root holds the game's boot file.
`--check DISC` prints "ok SLUS-20787", or says on stderr why the file isn't the game's disc and exits with 1.
garvalia_setup.py (the setup stand-in) reads the disc through the same functions.
"""
import argparse
import struct
import sys

SECTOR = 2048
BOOT = "SLUS_207.87"
SERIAL = "SLUS-20787"


def root_files(image):
    """The files in the image's root folder: name -> (first sector, size in bytes)."""
    image.seek(16 * SECTOR)
    descriptor = image.read(SECTOR)
    if len(descriptor) < SECTOR or descriptor[0] != 1 or descriptor[1:6] != b"CD001":
        raise ValueError("This file isn't a disc image (it has no ISO 9660 volume).")
    root = descriptor[156:156 + 34]
    extent, size = struct.unpack_from("<I", root, 2)[0], struct.unpack_from("<I", root, 10)[0]
    image.seek(extent * SECTOR)
    folder = image.read(size)
    files, at = {}, 0
    while at < len(folder):
        length = folder[at]
        if length == 0:
            # A record never crosses a sector, so the rest of this sector is padding.
            at = (at // SECTOR + 1) * SECTOR
            continue
        record = folder[at:at + length]
        name = record[33:33 + record[32]].decode("ascii", "replace").split(";")[0]
        files[name] = (struct.unpack_from("<I", record, 2)[0], struct.unpack_from("<I", record, 10)[0])
        at += length
    return files


def boot_file(path):
    """Where the game's boot file lies on the disc: (first sector, size). Raises ValueError when it isn't there."""
    with open(path, "rb") as image:
        files = root_files(image)
    if BOOT not in files:
        raise ValueError(f"This disc has no {BOOT}: it isn't the game's disc ({SERIAL}).")
    return files[BOOT]


def main():
    parser = argparse.ArgumentParser(description="Checks a disc image of the game.")
    parser.add_argument("--check", required=True, metavar="DISC")
    args = parser.parse_args()
    try:
        boot_file(args.check)
    except (OSError, ValueError) as error:
        print(error, file=sys.stderr)
        return 1
    print("ok " + SERIAL)
    return 0


if __name__ == "__main__":
    sys.exit(main())
