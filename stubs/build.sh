#!/usr/bin/env bash
# Builds the stand-ins with gcc into stubs/out:
#   out/lib/libwinapi.so, reachable as KERNEL32.dll, KERNELBASE.dll, OLEAUT32.dll and ATL140.dll
#     (put out/lib on LD_LIBRARY_PATH);
#   out/engine/IsWiBuild.dll, the engine stand-in (out/engine is a MinoNexPath).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/out"
mkdir -p "$out/lib" "$out/engine"
gcc -shared -fPIC -O2 -Wall -Wextra -Wl,-soname,libwinapi.so -o "$out/lib/libwinapi.so" "$here/winapi/winapi.c" -ldl
for name in KERNEL32.dll KERNELBASE.dll OLEAUT32.dll ATL140.dll; do
    ln -sf libwinapi.so "$out/lib/$name"
done
gcc -shared -fPIC -O2 -Wall -Wextra -o "$out/engine/IsWiBuild.dll" "$here/engine/IsWiBuild.c" \
    -L"$out/lib" -lwinapi -Wl,-rpath,'$ORIGIN/../lib'
