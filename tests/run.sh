#!/usr/bin/env bash
# Builds the bridge and runs every test project under tests/.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build 001_MelsaVelSourceMCP/MelsaVelMcpBridge.csproj -nologo -v q -clp:NoSummary
for p in tests/*/*.csproj; do
  dotnet test "$p" -nologo -v q
done
