#!/usr/bin/env bash
# Builds both parts and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 001_AllaLix/src/AllaLix.csproj
./run.sh layout
dotnet test tests/ZalreBex.Tests
