#!/usr/bin/env bash
# Starts QuanoFen here: builds it and the stand-ins, maps its server's hosts to 127.0.0.1, starts the
# map server stand-in, runs the program from the game-root folder game/ (GetRootFolder falls back to
# the working folder when the registry names no install path), under Xvfb when there is no display,
# and stops the server when the program exits. Arguments go to the map server, such as
# --update 1.5 [--mandatory] or --rate 100. The stand-ins record what they are handed in game/stand-ins.log.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dpkg -s mono-complete xvfb fonts-liberation >/dev/null 2>&1 ||
    { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb fonts-liberation; }
bash "$root/stubs/build.sh"
dotnet build "$root/src" -nologo -v q
for host in mapmanager.example checkip.dyndns.org; do
    grep -qw "$host" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
python3 "$root/stubs/mapserver.py" "$@" &
server=$!
trap 'kill $server' EXIT
mkdir -p "$root/game"
cp "$root/stubs/bin/CoDWaW.exe" "$root/game/"
cd "$root/game"
# MONO_IOMAP lets the code's backslash paths stand; Mono's own folder watcher does not take them, its
# managed one (MONO_MANAGED_WATCHER) does
export PATH="$root/stubs/bin:$PATH" MONO_IOMAP=all MONO_MANAGED_WATCHER=1
export FONTCONFIG_FILE="$root/stubs/fonts.conf" STUB_LOG="$root/game/stand-ins.log"
if [ -n "$DISPLAY" ]; then
    mono "$root/src/bin/Debug/net48/QuanoFen.exe"
else
    xvfb-run -a mono "$root/src/bin/Debug/net48/QuanoFen.exe"
fi
