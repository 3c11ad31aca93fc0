#!/usr/bin/env bash
# Builds everything, starts the server replacement (when set up) and runs the tests under Mono inside xvfb (arguments go to dotnet test, e.g. --filter).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build Zensavo.sln -nologo -v q
server=""
if [ -f stubs/ZensavoServer/ZensavoServer.csproj ]; then
  dotnet run --no-build --project stubs/ZensavoServer > /tmp/zensavo-server.log 2>&1 &
  server=$!
  trap 'kill $server 2>/dev/null || true' EXIT
  for i in $(seq 1 60); do curl -s -o /dev/null https://api-dev.platform.example/v1/plugins/check_version_allowed && break; sleep 1; done
fi
xvfb-run -a dotnet test Zensavo.sln --no-build -nologo "$@"
