#!/usr/bin/env bash
# Stand-in for the update server, an outside server that can't be had here.
# Usage: stubs/update-server.sh PORT
# Packs the SOLconnect stand-in into downloads/TorviLix.zip in a temporary folder
# and serves that folder on 127.0.0.1:PORT with Python's own file server.
set -e
port=${1:?usage: $0 PORT}
here=$(cd "$(dirname "$0")" && pwd)
exe=$here/SOLconnect/bin/Debug/net48/SOLconnect.exe
[ -f "$exe" ] || dotnet build "$here/SOLconnect/SOLconnect.csproj" >&2
root=$(mktemp -d)
mkdir "$root/downloads"
python3 -m zipfile -c "$root/downloads/TorviLix.zip" "$exe"
exec python3 -m http.server --bind 127.0.0.1 --directory "$root" "$port"
