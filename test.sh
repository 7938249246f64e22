#!/usr/bin/env bash
# Builds everything, then runs every test, and the example, inside a network namespace that has
# loopback alone, so nothing can reach another address.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build RemoteDesktop.Core.slnx
unshare --net sh -c 'ip link set lo up &&
  dotnet test RemoteDesktop.Core.slnx --no-build &&
  dotnet run --no-build --project examples/LoopbackSession'
