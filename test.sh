#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Xvfb with Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/LithiumateProGUI.Tests -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/LithiumateProGUI.Tests/bin/Debug/net48/LithiumateProGUI.Tests.dll
