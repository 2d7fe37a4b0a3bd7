#!/usr/bin/env bash
# Builds every project and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test IxteRio.slnx
