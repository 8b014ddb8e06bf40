#!/usr/bin/env bash
# The project's one test command: installs what is missing, builds the solution and the C stand-ins,
# then runs every test under Mono inside Xvfb and a network namespace of its own (loopback only).
set -euo pipefail
cd "$(dirname "$0")"
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v gcc >/dev/null || need+=(gcc)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v ip >/dev/null || need+=(iproute2)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
for c in stubs/*/*.c; do
  [ -e "$c" ] || continue
  gcc -shared -fPIC -O2 -o "${c%.c}.so" "$c" -ldl -lutil
done
dotnet build PldConfigurator.sln -nologo -v q
[ -e stubs/ptyserial/ptyserial.so ] && export LD_PRELOAD="$PWD/stubs/ptyserial/ptyserial.so"
export ZENNORIX_STUBS="$PWD/stubs"
# Mono serves each serial port's async reads from a pool worker (Windows uses completion ports) and
# starts with one worker per core: more workers keep the drive polling timers from starving.
export MONO_THREADS_PER_CPU=8
xvfb-run -a unshare -n sh -c 'ip link set lo up && dotnet test tests/Tests.csproj --no-build -nologo'
