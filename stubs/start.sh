#!/usr/bin/env bash
# Builds the program, starts the SQL Server stand-in (stubs/SqlServer) and runs the program under
# Mono; the SQL Server stand-in stops when the program ends. Without a display it runs under Xvfb.
# Usage: bash stubs/start.sh
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/GaldaFen.csproj -v q -nologo
dotnet build stubs/SqlServer -v q -nologo
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14333 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/14333) 2>/dev/null && break; sleep 0.2; done
if [ -n "${DISPLAY:-}" ]; then
  MONO_IOMAP=all mono src/bin/Debug/net48/GaldaFen.exe
else
  MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x800x24" mono src/bin/Debug/net48/GaldaFen.exe
fi
