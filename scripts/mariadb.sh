#!/usr/bin/env bash
# Starts and stops a throwaway MariaDB server on 127.0.0.1 for the remote-database tests.
#   scripts/mariadb.sh start   - new data folder, server on $MARIADB_PORT (default 33306), database
#                                $MARIADB_DB (default AutoTraq) loaded with PeldaZo.AutoTraq/sql/remote-schema.mysql.sql
#   scripts/mariadb.sh stop    - stops that server and removes its data folder
#   scripts/mariadb.sh resume  - starts the server on the data folder an earlier start left (start when there is none)
#   scripts/mariadb.sh halt    - stops the server and keeps its data folder (for ./start.sh)
# The state (data folder, pid) lives in $MARIADB_DIR (default /tmp/autotraq-mariadb).
set -euo pipefail
cd "$(dirname "$0")/.."
dir="${MARIADB_DIR:-/tmp/autotraq-mariadb}"
port="${MARIADB_PORT:-33306}"
db="${MARIADB_DB:-AutoTraq}"
sock="$dir/mysqld.sock"

halt() {
  if [ -f "$dir/mysqld.pid" ]; then
    pid="$(cat "$dir/mysqld.pid")"
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
  fi
}

stop() {
  halt
  rm -rf "$dir"
}

launch() {
  mariadbd --no-defaults --user="$(id -un)" --datadir="$dir/data" --socket="$sock" \
    --pid-file="$dir/mysqld.pid" --port="$port" --bind-address=127.0.0.1 \
    --log-error="$dir/error.log" --skip-name-resolve >/dev/null 2>&1 &
  for _ in $(seq 1 100); do
    mariadb-admin --no-defaults --socket="$sock" -uroot ping >/dev/null 2>&1 && return
    sleep 0.2
  done
  echo "MariaDB did not start:" >&2; cat "$dir/error.log" >&2; return 1
}

start() {
  stop
  mkdir -p "$dir/data"
  mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$dir/data" \
    --auth-root-authentication-method=socket --skip-test-db >"$dir/install.log" 2>&1
  launch
  mariadb --no-defaults --socket="$sock" -uroot -e "CREATE DATABASE \`$db\`"
  mariadb --no-defaults --socket="$sock" -uroot "$db" < PeldaZo.AutoTraq/sql/remote-schema.mysql.sql
  echo "MariaDB on 127.0.0.1:$port, database $db"
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  resume) if [ -d "$dir/data" ]; then halt; launch; echo "MariaDB on 127.0.0.1:$port, database $db"; else start; fi ;;
  halt) halt ;;
  *) echo "usage: $0 start|stop|resume|halt" >&2; exit 2 ;;
esac
