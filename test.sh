#!/usr/bin/env bash
# Builds, then runs the xunit tests under Mono and Xvfb, beside the instrument stand-in (stubs/with-device).
set -eu
cd "$(dirname "$0")"
./build.sh
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
stubs/with-device xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Tests.dll
