#!/usr/bin/env bash
# Installs what is missing from Debian's packages, then builds the updater, the instrument stand-in and the tests.
set -eu
cd "$(dirname "$0")"

missing=""
for package in mono-complete xvfb gcc; do
   dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
   apt-get update
   DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

[ stubs/ptyserial.so -nt stubs/ptyserial.c ] || gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
dotnet build tests/Tests.csproj -nologo -v q
