#!/usr/bin/env bash
# The test command: installs Mono when it is missing, builds every project of the solution and
# runs the tests under Mono inside the loopback-only network namespace (netns.sh).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v ip >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete iproute2
fi
dotnet build brabevex.sln
log=$(mktemp)
trap 'rm -f "$log"' EXIT
bash netns.sh dotnet test tests/brabevex.Tests.csproj --no-build | tee "$log"
# The summary again as a plain "N passed, N failed" line.
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' "$log"
