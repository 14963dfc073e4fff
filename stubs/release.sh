#!/usr/bin/env bash
# Stands in for the Windows installer: lays out DIR (the first argument) as a release, the launcher
# with the native stand-ins for user32.dll and iphlpapi.dll, the relay in DIR/runtime and the game
# stand-in in DIR/GameCore.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$1"
dir=$(cd "$1" && pwd)
dotnet publish "$root/src/MiteTec.Launcher" -o "$dir" --nologo -v q
gcc -shared -fPIC -o "$dir/user32.dll" "$root/stubs/native/user32.c"
gcc -shared -fPIC -o "$dir/iphlpapi.dll" "$root/stubs/native/iphlpapi.c"
dotnet publish "$root/src/MiteTec-WSS-Bridge" -o "$dir/runtime" --nologo -v q
cp "$dir/runtime/MiteTec-WSS-Bridge" "$dir/runtime/MiteTec-WSS-Bridge.exe"
dotnet publish "$root/stubs/game" -o "$dir/GameCore" --nologo -v q
cp "$dir/GameCore/game" "$dir/GameCore/DragonBoy.exe"
mkdir -p "$dir/GameCore/DragonBoy_Data"
