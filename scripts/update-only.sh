#!/usr/bin/env bash
# Runs `Supper.exe --update-only` in GAME_FOLDER against the stand-in update server
# (stubs/update-server.py) serving RELEASE_FOLDER as release NUMBER, then prints the result.
# The built Supper.exe is copied into GAME_FOLDER when it has none. The server's key stays in
# update-key.pem at the project root, so later runs on the same game folder verify alike.
# usage: scripts/update-only.sh GAME_FOLDER RELEASE_FOLDER NUMBER
set -e
game=$(realpath -m "$1"); release=$(realpath "$2")
cd "$(dirname "$0")/.."
dotnet build src/Supper.csproj -nologo -v q >/dev/null
mkdir -p "$game"
[ -f "$game/Supper.exe" ] || cp src/bin/Debug/net48/Supper.exe "$game/"
settings=$(mktemp)
python3 stubs/update-server.py "$release" "$3" >"$settings" 2>/dev/null &
server=$!
trap 'kill $server' EXIT
while [ "$(wc -l <"$settings")" -lt 2 ]; do sleep 0.2; done
export $(cat "$settings")
status=0
(cd "$game" && mono Supper.exe --update-only) || status=$?
echo "exit code $status"
[ $status = 0 ] && cat "$game/_Update/check-result.json" || cat "$game/_Update/last-error.txt"
echo
# A release that changes Supper.exe goes on in the helper; give it time to write its result.
for i in $(seq 50); do [ -f "$game/_Update/applying.json" ] || break; sleep 0.2; done
[ -f "$game/_Update/apply-result.json" ] && cat "$game/_Update/apply-result.json" && echo || true
