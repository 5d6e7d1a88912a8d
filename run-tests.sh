#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb), builds the solution, starts the SQL Server stand-in and runs every test with xunit.console
# under Mono and Xvfb. Ends with a line "N passed, N failed" and fails when a test fails.
set -euo pipefail
cd "$(dirname "$0")"

bash build.sh

# The SQL Server stand-in that the tests of QuavadorStart and QuavadorConfig talk to.
data=$(mktemp -d)
port=${QUAVADOR_SQL_PORT:-14331}
pid=$(bash sqlserver.sh "$port" "$data")
trap 'kill $pid; rm -rf "$data"' EXIT
export QUAVADOR_SQL_SERVER="127.0.0.1,$port"

# NOTES.md: backslash paths as on Windows, and a real culture for ExpressionParser's separator.
export MONO_IOMAP=all LANG=en_US.UTF-8 LD_LIBRARY_PATH="$PWD/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# The runner is copied beside the tests, where its .exe.config is the tests' own (Tests/xunit.console.exe.config).
runner=Tests/bin/Debug/net48/xunit.console.exe
out=$(mktemp)
status=0
xvfb-run -a mono "$runner" Tests/bin/Debug/net48/Quavador.Tests.dll -nologo -noappdomain 2>&1 | tee "$out" || status=$?
summary=$(grep -E 'Total: [0-9]+' "$out" | tail -n 1)
rm -f "$out"
[[ -n $summary ]] || { echo "0 passed, 1 failed"; exit 1; }
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $status
