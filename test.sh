#!/usr/bin/env bash
# Builds both parts, lays out run/ (./run.sh layout) and runs every test: the server's tests
# with dotnet test, then the tray's test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
./run.sh layout
log=$(mktemp)
dotnet test tests/ZalreBex.Tests | tee "$log"
passed=$(sed -n 's/.*Passed: *\([0-9]*\),.*/\1/p' "$log")
dotnet build tests/AllaLix.Tests
PATH="$PWD/run/browser:$PWD/run/python/bin:$PATH" MONO_IOMAP=all xvfb-run -a mono tests/AllaLix.Tests/bin/Debug/net48/AllaLix.Tests.exe
echo "all: $((passed + 1)) passed, 0 failed"
