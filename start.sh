#!/usr/bin/env bash
# Starts AutoTraq on this machine: builds it, starts MariaDB with the remote schema on 127.0.0.1:3306
# (database AutoTraq, kept between starts), the web services stand-in (stubs/WebServices: registration
# server, bug tracker, mail API; the program reaches it through http_proxy) and the simulated cradle with
# one AutoTraq fob (stubs/CradleSimulator) on the first free /dev/ttyUSB<n>, CUPS with the cups-pdf printer
# as the default printer (scripts/cups-pdf.sh), then runs the program under
# Mono, in a virtual display (Xvfb) when there is none. What it started stops again when the program ends.
#   ./start.sh                the whole station
#   ./start.sh --no-database  the same without MariaDB (the saved database cannot be reached)
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"
run="${AUTOTRAQ_RUN:-/var/tmp/autotraq-start}"
web_port="${AUTOTRAQ_WEB_PORT:-8099}"
export MARIADB_DIR="${MARIADB_DIR:-$run/mariadb}" MARIADB_PORT="${MARIADB_PORT:-3306}"
database=1; [ "${1:-}" = "--no-database" ] && database=0
pids=()
cleanup() {
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
  [ "$database" = 0 ] || "$root/scripts/mariadb.sh" halt >/dev/null 2>&1 || true
}
trap cleanup EXIT

# the native stand-ins (kernel32's GetVolumeInformation, the PTY as a serial port), then the solution
gcc -shared -fPIC -O2 -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
gcc -shared -fPIC -O2 -o stubs/ptyserial/libptyserial.so stubs/ptyserial/ptyserial.c -ldl
dotnet build AutoTraq.slnx -v q -nologo
# Mono is the .NET 4 framework the program looks for in the registry at its start
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full").SetValue("Install", 1);'

[ "$database" = 0 ] || scripts/mariadb.sh resume

# the registration server's public key goes where the program reads it: its working folder
mkdir -p "$run"
rm -f "$run/web/api.bugtracker.example.pem"
mono stubs/WebServices/bin/Debug/net48/WebServices.exe "$web_port" "$run/web" "$run/server_pubkey.pem" >"$run/web.log" 2>&1 &
pids+=($!)

n=0; while [ -e "/dev/ttyUSB$n" ]; do n=$((n + 1)); done
stubs/CradleSimulator/start.sh "$n" --fob autotraq-route --key 13456789 \
  --record 51525354/202612100830/Accepted --record 51525354/202612101715/Accepted >"$run/cradle.log" 2>&1 &
pids+=($!)

if [ -z "${DISPLAY:-}" ]; then
  d=99; while [ -e "/tmp/.X11-unix/X$d" ]; do d=$((d + 1)); done
  Xvfb ":$d" -screen 0 1280x1024x24 >/dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=":$d"
  echo "AutoTraq shows in the virtual display $DISPLAY (look: import -display $DISPLAY -window root shot.png)"
fi
# the printer: cups-pdf as the default printer, so what the program prints comes out as a PDF
scripts/cups-pdf.sh start
for _ in $(seq 1 50); do [ -f "$run/server_pubkey.pem" ] && [ -s "$run/web/api.bugtracker.example.pem" ] && [ -e "/dev/ttyUSB$n" ] && break; sleep 0.2; done
# the program's Mono trusts the bug tracker's certificate, which the stand-in made at its start, in a store of its own
rm -rf "$run/config"
XDG_CONFIG_HOME="$run/config" cert-sync --quiet --user "$run/web/api.bugtracker.example.pem"

echo "Remote database: kind MySQL, server 127.0.0.1, database AutoTraq. Cradle: /dev/ttyUSB$n. Bug reports: $run/web/bugs"
cd "$run"
XDG_CONFIG_HOME="$run/config" http_proxy="http://127.0.0.1:$web_port" LD_PRELOAD="$root/stubs/ptyserial/libptyserial.so" \
  mono "$root/PeldaZo.AutoTraq/bin/Debug/net48/PeldaZo.AutoTraq.exe"
