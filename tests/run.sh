#!/usr/bin/env bash
# Builds every project and runs every test: the net10.0 tests with dotnet test, the tray app's
# net48 tests under Mono with xunit's console runner. Ends with one line: "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build TaskPier.sln -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
out=$(mktemp)
dotnet test TaskPier.sln --no-build -nologo 2>&1 | tee "$out"
status=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$out" | awk '{s += $2} END {print s + 0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$out" | awk '{s += $2} END {print s + 0}')
ui=tests/TaskPier.UI.Tests/bin/Debug/net48/TaskPier.UI.Tests.dll
if [ -f "$ui" ]; then
  runner=$(ls ~/.nuget/packages/xunit.runner.console/*/tools/net48/xunit.console.exe | tail -n 1)
  mono "$runner" "$ui" -parallel none 2>&1 | tee "$out"
  [ "${PIPESTATUS[0]}" -eq 0 ] || status=1
  line=$(grep -E '=== TEST EXECUTION SUMMARY ===' -A3 "$out" | grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' | tail -n 1)
  total=$(echo "$line" | awk -F'[:,] *' '{print $2}')
  errors=$(echo "$line" | awk -F'[:,] *' '{print $4}')
  uifailed=$(echo "$line" | awk -F'[:,] *' '{print $6}')
  passed=$((passed + ${total:-0} - ${uifailed:-0}))
  failed=$((failed + ${uifailed:-0} + ${errors:-0}))
fi
rm -f "$out"
echo "$passed passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]
