#!/usr/bin/env bash
# Builds the updater, starts the update server stand-in (stubs/update_server.py) on 127.0.0.1,
# lays a fresh copy of the sample installation (stubs/sample) into a scratch folder with Updater.exe
# at its root, and runs it there under Mono; its arguments are passed on (e.g. --mode update).
set -e
root=$(cd "$(dirname "$0")" && pwd)
port=${UPDATE_SERVER_PORT:-8765}
dotnet build "$root/src" -v q -nologo
stick=$(mktemp -d)
cp -r "$root/stubs/sample/." "$stick"
cp "$root/src/bin/Debug/net48/Updater.exe" "$stick"
python3 "$root/stubs/update_server.py" "$port" &
server=$!
trap 'kill $server' EXIT
sleep 1
echo "installation: $stick"
MONO_IOMAP=all UPDATE_SERVER_URL="http://127.0.0.1:$port" mono "$stick/Updater.exe" "$@"
