"""Copies the WPF runtime assemblies that the app references into a folder, marked as Linux x64
ReadyToRun images, so the test host on Linux loads them (the tests run with ReadyToRun code
off, DOTNET_ReadyToRun=0, so only their IL runs; any call that reaches Windows still fails).

usage: wpf_for_linux.py SOURCE_FOLDER TARGET_FOLDER NAME...
"""
import os
import struct
import sys

WINDOWS_AMD64 = 0x8664
LINUX_AMD64 = WINDOWS_AMD64 ^ 0x7B79  # the runtime's machine value for Linux ReadyToRun images

source, target, names = sys.argv[1], sys.argv[2], sys.argv[3:]
os.makedirs(target, exist_ok=True)
for name in names:
    with open(os.path.join(source, name + ".dll"), "rb") as f:
        image = bytearray(f.read())
    pe = struct.unpack_from("<I", image, 0x3C)[0]
    if struct.unpack_from("<H", image, pe + 4)[0] == WINDOWS_AMD64:
        struct.pack_into("<H", image, pe + 4, LINUX_AMD64)
    with open(os.path.join(target, name + ".dll"), "wb") as f:
        f.write(image)
