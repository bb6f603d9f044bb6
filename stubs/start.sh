#!/usr/bin/env bash
# Starts the plug-in as it runs here: builds every project, starts the GSI tile server replacement
# with the sample data on a free loopback port, points GSI_TILE_SERVER at it and runs the Rhino
# stand-in in the foreground with the arguments given (such as --units Millimeters).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v quiet -nologo -clp:ErrorsOnly >&2
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet stubs/GsiTileServer/bin/Debug/net10.0/GsiTileServer.dll "$port" stubs/GsiTileServer/sample.geojson >&2 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
GSI_TILE_SERVER="http://127.0.0.1:$port" dotnet stubs/Rhino/bin/Debug/net10.0/Rhino.dll "$@"
