#!/usr/bin/env bash
# Builds, then starts the AT-E1 stand-in (arguments, if any: board loader software) and the updater beside it.
# The stand-in stops when the window closes.
set -eu
cd "$(dirname "$0")"
./build.sh
mono stubs/AtE1Device/bin/Debug/net48/AtE1Device.exe "$@" &
device=$!
trap 'kill $device; if [ -L /dev/ttyUSB0 ]; then rm /dev/ttyUSB0; fi' EXIT
sleep 1
stubs/with-device mono bin/Debug/net48/Updater.exe
