#!/usr/bin/env bash
# Starts the service here, as a console host, with what it needs from stubs/: the control-server
# stand-in on loopback, where the shipped brirelio.settings.json points, and the native stand-ins
# (ntdll.dll.so, fwpuclnt.dll.so) that the service's build places beside its binaries.
# The service keeps its files under BRIRELIO_DATA_ROOT (default: .data in the checkout).
# Arguments go to the service: --cleanup-wfp removes the filtering stand-in's block and exits.
set -euo pipefail
cd "$(dirname "$0")/.."
export BRIRELIO_DATA_ROOT="${BRIRELIO_DATA_ROOT:-$PWD/.data}"
mkdir -p "$BRIRELIO_DATA_ROOT"
dotnet build -v q -nologo stubs/ControlServer/ControlServer.csproj >/dev/null
dotnet build -v q -nologo BrireLio.Service/BrireLioService.csproj >/dev/null
if [ "${1:-}" != "--cleanup-wfp" ]; then
  dotnet stubs/ControlServer/bin/Debug/net10.0/ControlServer.dll &
  control=$!
  trap 'kill $control 2>/dev/null || true' EXIT
fi
dotnet BrireLio.Service/bin/Debug/net10.0/BrireLioService.dll "$@"
