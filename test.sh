#!/usr/bin/env bash
# Builds the solution (with the Windows Installer stand-in libmsi.so) and runs all tests under Mono.
set -uo pipefail
cd "$(dirname "$0")"
log=$(mktemp)
dotnet test Security.sln 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | grep -oE '[0-9]+' | awk '{s+=$1} END {print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | grep -oE '[0-9]+' | awk '{s+=$1} END {print s+0}')
rm -f "$log"
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$status"
