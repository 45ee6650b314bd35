#!/usr/bin/env bash
# Builds everything and runs all tests under Mono in a virtual display. App data (the SQLite cache
# and the firewall stand-in's rules) goes to a throw-away folder.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
export XDG_CONFIG_HOME="$(mktemp -d)"
export PATH="$PWD/stubs/bin:$PATH"
dotnet build callevo.sln -nologo -v:q
xvfb-run -a dotnet test tests/callevo.Tests --no-build -nologo "$@"
