#!/usr/bin/env bash
# Builds the bridge, starts the test database servers (tests/servers.sh) and runs every test project under tests/.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build MelsaVelMcpBridge/MelsaVelMcpBridge.csproj -nologo -v q -clp:NoSummary
source tests/servers.sh
for p in tests/*/*.csproj; do
  dotnet test "$p" -nologo -v q
done
