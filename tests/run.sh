#!/usr/bin/env bash
# Builds the program, the stand-in launcher and the tests, then runs the tests with xunit's
# console runner under Mono on a virtual display (the window tests need one).
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/ImageCompressorUI.Tests || exit 1
packages=$(dotnet msbuild tests/ImageCompressorUI.Tests -getProperty:NuGetPackageRoot)
log=$(mktemp)
xvfb-run -a mono "${packages}xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/ImageCompressorUI.Tests/bin/Debug/net48/ImageCompressorUI.Tests.dll | tee "$log"
status=$?
read -r total errors failed skipped < <(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tr -cs '0-9' ' ')
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
exit $status
