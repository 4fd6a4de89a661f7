#!/usr/bin/env bash
# Builds the modem-line shim, the instrument stand-in and the example, starts the stand-in and
# runs the example on its port. Optional arguments: the stand-in's model (delta4, idax3 or
# cdax605) and firmware.
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl
dotnet build -nologo -v q stubs/InstrumentStandIn.csproj
dotnet build -nologo -v q example/Example.csproj
port=$(mktemp)
mono stubs/bin/Debug/net48/InstrumentStandIn.exe "$@" > "$port" &
standin=$!
trap 'kill $standin; rm -f "$port"' EXIT
while [ ! -s "$port" ]; do sleep 0.2; done
LD_PRELOAD=$PWD/stubs/modemlines.so mono example/bin/Debug/net48/Example.exe "$(head -n 1 "$port")"
