#!/usr/bin/env bash
# Builds the library and its tests, then runs every test inside a network namespace
# that has loopback alone, so no test can reach another address.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/RemoteDesktop.Core.Tests
unshare --net sh -c 'ip link set lo up && dotnet test tests/RemoteDesktop.Core.Tests --no-build'
