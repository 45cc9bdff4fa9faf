#!/usr/bin/env bash
# Builds the whole solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build TelraTor.Handkasse.sln
dotnet test TelraTor.Handkasse.sln --no-build
