#!/usr/bin/env bash
# Stand-in: starts the simulated cradle (CradleSimulator.exe, one fob) behind a socat PTY pair whose
# program end is linked as /dev/ttyUSB<n>, where the program finds it as a serial port.
# Usage: start.sh <n> --fob <kind> --key <8 hex digits> [--record <lock>/<yyyyMMddHHmm>/<type>]...
#        [--cradle-id <8 hex digits>] [--fault silent|bad-checksum|bad-reply]
# The program that opens the port needs LD_PRELOAD=stubs/ptyserial/libptyserial.so (built by test.sh).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
n="$1"; shift
exe="$(ls "$here"/bin/*/net48/CradleSimulator.exe | head -n 1)"
exec socat "PTY,link=/dev/ttyUSB$n,rawer" "EXEC:mono $exe $*"
