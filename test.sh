#!/usr/bin/env bash
# Builds everything, then runs every test, and the session example, inside a network namespace
# that has loopback alone, so nothing can reach another address. The WinForms theme's tests are
# net48 and run under Mono on a virtual X display (xvfb-run).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build RemoteDesktop.Core.slnx
unshare --net sh -c 'ip link set lo up &&
  xvfb-run -a dotnet test RemoteDesktop.Core.slnx --no-build &&
  dotnet run --no-build --project examples/LoopbackSession'
