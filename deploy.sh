#!/bin/sh
# Builds PV2Monitor.exe and the Harness stand-in as native images (so that other processes
# see them by name) into the folder $1, with PV2Monitor.txt beside them.
set -e
cd "$(dirname "$0")"
mkdir -p "$1"
for p in PV2HarnessMonitor/PV2Monitor stubs/Harness/Harness; do
  dotnet build -v q -nologo "$(dirname $p)" >/dev/null
  n=$(basename $p)
  mkbundle --simple -o "$1/$n.tmp" "$(dirname $p)/bin/Debug/$n.exe" --deps -L /usr/lib/mono/4.5 \
    --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config --env MONO_IOMAP=all >/dev/null
  mv "$1/$n.tmp" "$1/$n.exe"
done
cp PV2HarnessMonitor/bin/Debug/PV2Monitor.txt "$1/"
