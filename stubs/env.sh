# Sourced by start.sh and test.sh: sets up the stand-ins of stubs/ that the program needs here.
# - ZALVOTRA_REGISTRY: the folder that stands for HKEY_LOCAL_MACHINE (stubs/Registry.cs, stubs/base_device.py)
# - ZALVOTRA_API_URL: the software and firmware server, stubs/server served on 127.0.0.1
# - LD_PRELOAD: the modem-line shim (stubs/modemlines.c), so that System.IO.Ports opens a pseudo-terminal
# - PATH: stubs/bin first (joy.cpl, xdg-open)
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$stubs/build"
cc -shared -fPIC -o "$stubs/build/modemlines.so" "$stubs/modemlines.c" -ldl
export ZALVOTRA_REGISTRY="${ZALVOTRA_REGISTRY:-/tmp/zalvotra-registry}"
export ZALVOTRA_SERVER_PORT="${ZALVOTRA_SERVER_PORT:-8765}"
export ZALVOTRA_API_URL="http://127.0.0.1:$ZALVOTRA_SERVER_PORT"
export LD_PRELOAD="$stubs/build/modemlines.so"
export PATH="$stubs/bin:$PATH"
mkdir -p "$ZALVOTRA_REGISTRY"
if ! python3 -c "import sys, urllib.request; urllib.request.urlopen(sys.argv[1], timeout=2)" "$ZALVOTRA_API_URL/firmware/version.json" 2>/dev/null; then
    (cd / && exec python3 -m http.server --bind 127.0.0.1 "$ZALVOTRA_SERVER_PORT" --directory "$stubs/server" >/dev/null 2>&1) &
    sleep 1
fi
