#!/bin/bash
# Builds everything (the stand-ins in stubs/ included) and runs all tests under Mono.
# The last line it prints is "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")"
dotnet build MIRAController.sln -c Release -nologo -v:minimal || exit 1
out=tests/bin/Release/net48
MONO_IOMAP=all mono "$out/xunit.console.exe" "$out/MIRAController.Tests.dll" -noshadow -parallel none -xml "$out/results.xml" | tee "$out/results.txt"
rc=$?
total=$(grep -o 'total="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
failed=$(grep -o 'failed="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
errors=$(grep -o 'errors="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
skipped=$(grep -o 'skipped="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
total=${total:-0}; failed=$(( ${failed:-0} + ${errors:-0} )); skipped=${skipped:-0}
echo "$(( total - failed - skipped )) passed, $failed failed"
[ $rc -eq 0 ] && [ $failed -eq 0 ] && [ $total -gt 0 ]
