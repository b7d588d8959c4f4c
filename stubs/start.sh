#!/usr/bin/env bash
# Starts the program connected to the BMS stand-in: builds both, serves the stand-in on
# /dev/ttyUSB0 through socat, and runs the program with Mono on $DISPLAY (an Xvfb display :99
# when there is none). The stand-in, and the Xvfb that the script started, stop when the
# program does.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build LithiumateProGUI.csproj -nologo -v q
gcc -shared -fPIC -O2 -o stubs/ptyshim.so stubs/ptyshim.c -ldl
xvfb=
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
    xvfb=$!
    export DISPLAY=:99
    sleep 1
fi
# socat ends when the program closes the port, so it is started again each time. The loop
# leads a process group of its own, so the loop, socat and the stand-in stop together.
setsid bash -c 'while true; do
      socat PTY,link=/dev/ttyUSB0,raw,echo=0 EXEC:"python3 -u stubs/bms.py stubs/bms-data.txt"
      sleep 0.2
  done' &
bms=$!
trap 'kill -- -$bms 2>/dev/null; [ -z "$xvfb" ] || kill $xvfb 2>/dev/null || true' EXIT
sleep 0.5
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/ptyshim.so" mono bin/Debug/net48/LithiumateProGUI.exe
