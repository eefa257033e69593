#!/bin/sh
# Starts the starter the way a player's icon does, from a stand-in game folder: the built
# LanveTro-Play.exe, the stand-in launcher.exe, portable.txt, updater-settings.txt pointing at the
# stand-in update server on 127.0.0.1 (started here) and that server's key.
#   stubs/start.sh [icon arguments ...]      GAME (folder), PORT and FILES (files the server lists) may be set
set -e
here=$(cd "$(dirname "$0")" && pwd)
game=${GAME:-/tmp/mxor-game}; port=${PORT:-8580}; files=${FILES:-$game.files}
dotnet build "$here/../src" -nologo -v q
if [ ! -d "$files" ]; then mkdir -p "$files/resource"; echo "a file from the stand-in update server" > "$files/resource/stand-in.txt"; fi
mkdir -p "$game"
cp "$here/../src/bin/Debug/net48/LanveTro-Play.exe" "$here/launcher.exe" "$game/"
: > "$game/portable.txt"
echo "Server = http://127.0.0.1:$port/" > "$game/updater-settings.txt"
"$here/update-server.sh" "$files" "$game.server" "$port" & server=$!
trap 'kill $server' EXIT
until python3 -c "import socket; socket.create_connection(('127.0.0.1', $port))" 2>/dev/null; do kill -0 $server; sleep 0.2; done
cp "$game.server/updater-public-key.xml" "$game/"
rc=0; cd "$game" && mono LanveTro-Play.exe "$@" || rc=$?
echo "start.sh: the starter ended with $rc; the stand-in launcher got: $(cat "$game/launcher-args.txt" 2>/dev/null)"
