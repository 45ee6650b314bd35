#!/usr/bin/env bash
# Starts the app under Mono (inside Xvfb when there is no display), with settings that point it at
# the player stand-in and keep discovery, the protocol tester and the favorites scan on this machine.
# Usage: bash start-app.sh [player-port]   (start the player stand-in first, see README.md)
set -euo pipefail
cd "$(dirname "$0")"
app=src/callevo/bin/Debug/net48
port="${1:-3000}"
[ -f "$app/callevo.exe" ] || dotnet build callevo.sln -nologo -v:q
mkdir -p "$app/logs"
python3 - "$app/logs/settings.json" "$port" <<'PY'
import json, os, sys
path, port = sys.argv[1], int(sys.argv[2])
settings = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
settings.setdefault("LastConnection", {"Host": "127.0.0.1", "Port": port})
settings.setdefault("AutoConnect", True)
settings.update(DiscoveryBroadcastAddress="127.0.0.1", ProtocolTesterMulticastAddress="127.0.0.1", ScanSubnetPrefix="127.0.0")
json.dump(settings, open(path, "w"), indent=2)
PY
export PATH="$PWD/stubs/bin:$PATH" MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$app/callevo.exe"
fi
exec xvfb-run -a -s "-screen 0 1400x900x24" mono "$app/callevo.exe"
