#!/usr/bin/env bash
# Builds the wlanapi stand-in (wlanapi.c) into OUT/libwlanapi.so, where DllImport("wlanapi")
# finds it beside the assembly. Usage: build.sh OUT. Needs gcc; does nothing when up to date.
set -euo pipefail
src="$(cd "$(dirname "$0")" && pwd)/wlanapi.c"
out="${1:?usage: build.sh OUT}"
mkdir -p "$out"
[ "$out/libwlanapi.so" -nt "$src" ] && exit 0
command -v gcc >/dev/null || { echo "build.sh: gcc is needed to build the wlanapi stand-in" >&2; exit 1; }
gcc -shared -fPIC -O2 -Wall -o "$out/libwlanapi.so" "$src"
