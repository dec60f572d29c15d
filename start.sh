#!/usr/bin/env bash
# Starts Zalvotra on this machine with the stand-ins of stubs/ (under Xvfb where there is no screen).
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
dotnet build src/Zalvotra -nologo -v q
if [ -n "${DISPLAY:-}" ]; then
    exec dotnet run --no-build --project src/Zalvotra
fi
command -v xvfb-run >/dev/null || { apt-get update -qq && apt-get install -y -qq xvfb xauth >/dev/null; }
exec xvfb-run -a -s "-screen 0 1024x768x24" dotnet run --no-build --project src/Zalvotra
