#!/usr/bin/env bash
# Builds the mod, the stand-ins and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v quiet
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -n 1)
set +e
mono "$runner" tests/bin/Debug/net48/Tests.dll | tee /tmp/vt-test-output.txt
status=${PIPESTATUS[0]}
set -e
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/echo "Tests: $((\1-\2-\3-\4)) passed, $((\2+\3)) failed, \4 skipped"/p' /tmp/vt-test-output.txt | bash
exit "$status"
