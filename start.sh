#!/usr/bin/env bash
# Starts AutoTraq on this machine: builds it, starts MariaDB with the remote schema on 127.0.0.1:3306
# (database AutoTraq, kept between starts), the stand-ins for the hosts this machine lacks (stubs/:
# registration server, bug tracker, mail, reached through http_proxy) and the simulated cradle with one
# AutoTraq fob on the first free /dev/ttyUSB<n>, then runs the program under Mono, in a virtual display
# (Xvfb) when there is none. What it started is stopped again when the program ends.
#   ./start.sh                the whole station
#   ./start.sh --no-database  the same without MariaDB: the saved database cannot be reached
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"
export MARIADB_DIR="${MARIADB_DIR:-/var/tmp/autotraq-start/mariadb}" MARIADB_PORT="${MARIADB_PORT:-3306}"
pids=()
cleanup() {
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
  [ "${1:-}" = "--no-database" ] || scripts/mariadb.sh halt >/dev/null 2>&1 || true
}
trap 'cleanup "$@"' EXIT

# native stand-ins (kernel32's GetVolumeInformation; the PTY as a serial port), then the solution
gcc -shared -fPIC -O2 -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
gcc -shared -fPIC -O2 -o stubs/ptyserial/libptyserial.so stubs/ptyserial/ptyserial.c -ldl
dotnet build AutoTraq.slnx -v q -nologo
# Mono has the .NET 4 framework the program checks for in the registry at start
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full").SetValue("Install", 1);'

[ "${1:-}" = "--no-database" ] || scripts/mariadb.sh resume

n=0; while [ -e "/dev/ttyUSB$n" ]; do n=$((n + 1)); done
stubs/CradleSimulator/start.sh "$n" --fob autotraq-route --key 13456789 \
  --record 51525354/202612100830/Accepted --record 51525354/202612101715/Accepted >/dev/null 2>&1 &
pids+=($!)

if [ -z "${DISPLAY:-}" ]; then
  d=99; while [ -e "/tmp/.X11-unix/X$d" ]; do d=$((d + 1)); done
  Xvfb ":$d" -screen 0 1280x1024x24 >/dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=":$d"
  echo "AutoTraq runs in the virtual display $DISPLAY (e.g. import -display $DISPLAY -window root shot.png)"
fi

echo "Remote database: kind MySQL, server 127.0.0.1, database AutoTraq; cradle on /dev/ttyUSB$n"
LD_PRELOAD="$root/stubs/ptyserial/libptyserial.so" \
  mono "$root/002_PeldaZoAutoTraq/bin/Debug/net48/PeldaZo.AutoTraq.exe"
