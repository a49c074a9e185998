#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build AutoTraq.slnx -v q -nologo
scripts/mariadb.sh start   # the remote database (MariaDB) for tests/RemoteDB
trap 'scripts/mariadb.sh stop' EXIT
dotnet test tests/PeldaZo.AutoTraq.Tests.csproj --no-build -v q -nologo
