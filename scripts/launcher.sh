#!/usr/bin/env bash
# Starts the launcher window as a user would, under Xvfb: builds Supper and the game stand-in,
# lays out GAME_FOLDER (default /tmp/supper-game) with the built Supper.exe, serves a release
# (Supper.exe, the game and Auto stand-ins, Patch/LoginServer.txt, Bin/System.cfg) from the
# stand-in update server, and puts the browser stand-in first on PATH. With a SCREENSHOT file it
# saves the window there after SECONDS (default 15) and closes it; otherwise it runs until closed.
# usage: scripts/launcher.sh [GAME_FOLDER] [SCREENSHOT] [SECONDS]
set -e
game=$(realpath -m "${1:-/tmp/supper-game}"); shot=${2:+$(realpath -m "$2")}
cd "$(dirname "$0")/.."
dotnet build src/Supper.csproj -nologo -v q >/dev/null
dotnet build stubs/game/Game.csproj -nologo -v q >/dev/null
release=$(mktemp -d)
mkdir -p "$game" "$release/Bin64" "$release/Auto" "$release/Patch" "$release/Bin"
[ -f "$game/Supper.exe" ] || cp src/bin/Debug/net48/Supper.exe "$game/"
cp "$game/Supper.exe" "$release/"
cp stubs/game/bin/Debug/net48/Game.exe "$release/Bin64/Game.exe"
cp stubs/game/bin/Debug/net48/Game.exe "$release/Auto/BatDau_SuDung_AutoTLBB.exe"
echo "127.0.0.1" > "$release/Patch/LoginServer.txt"
printf '[Variable]\r\nSystem_CodePage=936\r\n' > "$release/Bin/System.cfg"
settings=$(mktemp)
python3 stubs/update-server.py "$release" "${RELEASE:-2026121001}" >"$settings" 2>/dev/null &
server=$!
trap 'kill $server 2>/dev/null' EXIT
while [ "$(wc -l <"$settings")" -lt 2 ]; do sleep 0.2; done
export $(cat "$settings") PATH="$PWD/stubs/browser:$PATH" MONO_IOMAP=all
cd "$game"
if [ -z "$shot" ]; then exec xvfb-run -a mono Supper.exe; fi
xvfb-run -a sh -c "mono Supper.exe & sleep ${3:-15}; import -window root '$shot'; kill \$!"
