#!/usr/bin/env bash
# Builds the GetCursorPos stand-in (user32.c) into OUT/libuser32.dll.so, where
# DllImport("user32.dll") finds it beside the assembly on Linux. Usage: build.sh OUT. Needs gcc
# and Xlib's headers (libx11-dev); does nothing when up to date.
set -euo pipefail
src="$(cd "$(dirname "$0")" && pwd)/user32.c"
out="${1:?usage: build.sh OUT}"
mkdir -p "$out"
[ "$out/libuser32.dll.so" -nt "$src" ] && exit 0
command -v gcc >/dev/null || { echo "build.sh: gcc is needed to build the user32 stand-in" >&2; exit 1; }
gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.dll.so" "$src" -lX11
