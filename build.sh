#!/usr/bin/env bash
# Builds the whole solution; "./build.sh test" then runs every test under Mono and ends with
# the line "N passed, N failed". Tests run under Xvfb (the extensions build Windows Forms menus).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build GalneLor.sln -nologo -v q
[ "${1:-}" = test ] || exit 0

packages="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
log=$(mktemp)
status=0
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/*/bin/Debug/net48/*.Tests.dll -noshadow 2>&1 | tee "$log" || status=$?
totals=$(grep -E "Total: [0-9]+" "$log" | tail -n 1)
count() { echo "$totals" | sed -E "s/.*$1: ([0-9]+).*/\1/"; }
if [ -n "$totals" ]; then
  failed=$(( $(count Failed) + $(count Errors) ))
  echo "$(( $(count Total) - failed - $(count Skipped) )) passed, $failed failed"
else
  echo "0 passed, 1 failed"
  status=1
fi
exit $status
