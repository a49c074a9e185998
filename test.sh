#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
dotnet build AutoTraq.slnx -v q -nologo
# the preload library that lets Mono open the simulated cradle's PTY as a serial port (stubs/ptyserial)
gcc -shared -fPIC -O2 -o stubs/ptyserial/libptyserial.so stubs/ptyserial/ptyserial.c -ldl
scripts/mariadb.sh start   # the remote database (MariaDB) for tests/RemoteDB
trap 'scripts/mariadb.sh stop' EXIT
scripts/cups-pdf.sh start  # the default printer (cups-pdf, PDFs in /tmp/autotraq-pdf) for tests/CradleHost
# the windows some tests open (the crash dialog) need a display: a virtual one when there is none
display=(); [ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
LD_PRELOAD="$PWD/stubs/ptyserial/libptyserial.so" "${display[@]}" dotnet test tests/PeldaZo.AutoTraq.Tests.csproj --no-build -v q -nologo
