#!/usr/bin/env bash
# Builds every project and runs every test: the updater's xunit tests, the launcher's xunit tests and
# its own --self-test and --lifecycle-test under Mono and Xvfb, printing the JSON each writes.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build IxteRio.slnx
dotnet test IxteRio.Updater/tests --no-build
exe="Jaldemex/bin/Debug/net48/MELNEDOR Launcher.exe"
work=$(mktemp -d)
mkdir "$work/profile"
status=0
xunit="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$xunit" Jaldemex/tests/bin/Debug/net48/Jaldemex.Tests.dll || status=1
JALDEMEX_TEST_REPORT="$work/self-test.json" xvfb-run -a mono "$exe" --self-test || status=1
cat "$work/self-test.json" || status=1
echo
JALDEMEX_TEST_PROFILE="$work/profile" xvfb-run -a mono "$exe" --lifecycle-test || status=1
cat "$work/profile/lifecycle-result.json" || status=1
echo
rm -rf "$work"
exit $status
