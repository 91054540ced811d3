#!/usr/bin/env bash
# Builds the program and its tests, starts the SQL Server stand-in on a fresh data folder and
# runs the tests under Xvfb with Mono. Usage: bash tests/run.sh
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/GaldaFen.Tests.csproj -v q -nologo
dotnet build stubs/SqlServer -v q -nologo
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14333 "$data" > "$data/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$data"' EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/14333) 2>/dev/null && break; sleep 0.2; done
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x800x24" mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/GaldaFen.Tests.dll -parallel none -noshadow
