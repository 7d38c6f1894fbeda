#!/usr/bin/env bash
# Runs the app against the device stand-in (stubs/Device), as root: a socat pty pair, one end at
# /dev/ttyUSB0 for the app, the other served by the stand-in with the sample map or the map named
# as the first argument. The app runs in a private mount namespace whose /sys/class/tty shows
# ttyUSB0 as a USB serial adapter, so that SerialPort.GetPortNames() lists it.
set -eu
cd "$(dirname "$0")/.."
map=$(realpath "${1:-stubs/Device/sample.map}")
name=ttyUSB0
dir=$(mktemp -d)
dotnet build stubs/Device -v q -nologo
socat pty,raw,echo=0,link=/dev/$name pty,raw,echo=0,link="$dir/device" &
pids=$!
trap 'kill $pids 2>/dev/null; rm -rf "$dir"' EXIT
while [ ! -e "$dir/device" ] || [ ! -e /dev/$name ]; do sleep 0.1; done
dotnet stubs/Device/bin/Debug/net10.0/Device.dll "$dir/device" 1 "$map" &
pids="$pids $!"
unshare -m sh -c "mount -t tmpfs tty /sys/class/tty && mkdir -p /sys/class/tty/$name/device/tty && exec dotnet run --project src"
