#!/usr/bin/env bash
# Builds the stand-ins that QuanoFen needs under Mono into stubs/bin: the WPF assemblies and user32, placed
# beside the exe, and the game and cmd.exe, which the start command puts in the game root and on the PATH.
set -e
cd "$(dirname "$0")"
mkdir -p bin
mcs -nologo -target:library -out:bin/PresentationCore.dll PresentationCore.cs
mcs -nologo -target:library -out:bin/PresentationFramework.dll -r:bin/PresentationCore.dll -r:System.Windows.Forms.dll PresentationFramework.cs
mcs -nologo -target:library -out:bin/WindowsFormsIntegration.dll -r:bin/PresentationCore.dll -r:System.Windows.Forms.dll WindowsFormsIntegration.cs
gcc -shared -fPIC -o bin/libuser32.so user32.c
mcs -nologo -out:bin/CoDWaW.exe StandIn.cs
cp bin/CoDWaW.exe bin/cmd.exe
