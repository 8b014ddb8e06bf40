#!/usr/bin/env bash
# Runs the ZennoRix example (Program.cs) against the stand-in drive: builds the serial-port shim, the
# stand-in drive and the example, starts the drive in bootloader mode on a pty linked as /dev/ttyUSB<n>
# (needs root), runs the example under Xvfb, then stops the drive.
set -euo pipefail
cd "$(dirname "$0")/.."
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v gcc >/dev/null || need+=(gcc)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
gcc -shared -fPIC -O2 -o stubs/ptyserial/ptyserial.so stubs/ptyserial/ptyserial.c -ldl -lutil
dotnet build stubs/PldDevice/PldDevice.csproj -nologo -v q
dotnet build examples/FlashExample.csproj -nologo -v q
export LD_PRELOAD="$PWD/stubs/ptyserial/ptyserial.so"
out=$(mktemp)
mono stubs/PldDevice/bin/Debug/PldDevice.exe PLD545_G4 A1B2C3 3.0.1 Bootloader >"$out" &
drive=$!
trap 'kill $drive; rm -f "$(cat "$out")" "$out"' EXIT
for _ in $(seq 50); do [ -s "$out" ] && break; sleep 0.2; done
echo "Stand-in drive on $(cat "$out")"
xvfb-run -a mono examples/bin/Debug/FlashExample.exe "$@"
