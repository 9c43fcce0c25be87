#!/usr/bin/env bash
# Runs GameLauncherService in its host, Node.js + edge-js on Mono, as the launcher UI does: a game folder
# with version 1.0.0 and a local CDN (python3 -m http.server) with 1.0.1, one file as an xdelta3 patch and
# one new file. Needs nodejs, npm, mono-devel, xdelta3, python3 and gcc.
set -euo pipefail
cd "$(dirname "$0")"
root=$(cd .. && pwd)
dll=$root/src/GameLauncherService/bin/Release/net48/GameLauncherService.dll
[ -f "$dll" ] || dotnet build -c Release "$root/src/GameLauncherService/GameLauncherService.csproj"
gcc -shared -fPIC -o "$root/stubs/kernel32/libkernel32.so" "$root/stubs/kernel32/kernel32.c"
gcc -shared -fPIC -o "$root/stubs/ngp/libChaosNGPModule.so" "$root/stubs/ngp/ChaosNGPModule.c"
if [ ! -f node_modules/edge-js/build/Release/MonoEmbedding.exe ]; then
  npm_config_nodedir=/usr npm install
  # edge-js's own install stops at its CoreCLR bootstrap; build its Mono embedding by hand
  (cd node_modules/edge-js && mcs -sdk:4.5 -target:exe -out:build/Release/MonoEmbedding.exe src/mono/*.cs src/common/*.cs)
fi

work=$(mktemp -d)
game=$work/game cdn=$work/cdn new=$work/cdn/1.0.1
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mkdir -p "$game/data" "$new/files/data" "$new/patch/data"

# the game folder: version 1.0.0, the shipped update.ini pointed at the local CDN, the stand-ins
head -c 2000000 /dev/urandom > "$game/data/a.dat"
echo 1.0.0 > "$game/version.txt"
sed "s|^cdn=.*|cdn=http://127.0.0.1:$port/|" "$root/src/GameLauncherService/update.ini" > "$game/update.ini"
cp "$root/stubs/game.sh" "$root/stubs/GameGuard.exe" "$game/"

# the CDN: version 1.0.1, a.dat changed (with its xdelta3 patch from 1.0.0) and b.dat new
cp "$game/data/a.dat" "$new/files/data/a.dat"
printf 'changed in 1.0.1' | dd of="$new/files/data/a.dat" bs=1 seek=4096 conv=notrunc status=none
head -c 3000000 /dev/urandom > "$new/files/data/b.dat"
xdelta3 -e -s "$game/data/a.dat" "$new/files/data/a.dat" "$new/patch/data/a.dat.xdelta"
md5() { md5sum < "$1" | cut -d' ' -f1; }
entry() { echo "$1|$(md5 "$new/files/$1")|$(stat -c%s "$new/files/$1")"; }
{
  echo "$(entry data/a.dat)|$(md5 "$game/data/a.dat")|$(stat -c%s "$new/patch/data/a.dat.xdelta")"
  entry data/b.dat
} > "$new/filelist.txt"
printf '1.0.1\nexample release\n' > "$cdn/version.txt"

python3 -m http.server --bind 127.0.0.1 --directory "$cdn" "$port" > /dev/null 2>&1 &
server=$!
trap 'kill $server; rm -rf "$work"' EXIT
sleep 1

LD_PRELOAD="libmono-2.0.so libmonosgen-2.0.so libstdc++.so.6 $root/stubs/kernel32/libkernel32.so" \
MONO_REGISTRY_PATH="$root/stubs/registry" LD_LIBRARY_PATH="$root/stubs/ngp" \
  node launcher.js "$game" game.sh "$dll"
echo "the game stand-in got: $(cat "$game/game_args.txt")"
