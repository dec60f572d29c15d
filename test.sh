#!/usr/bin/env bash
# Builds everything and runs the tests, with the stand-ins of stubs/ set up as start.sh does.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
dotnet test Zalvotra.slnx -nologo "$@"
