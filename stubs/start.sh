#!/bin/bash
# Plays the host program's part for one try of the updater: an install folder with the stand-in
# host, a package made with zip -r, and a short-lived process standing for the exiting host.
set -e
cd "$(dirname "$0")/.."
work=$(mktemp -d)
mkdir -p "$work/install" "$work/staging/payload/docs"
cp stubs/ColdGuard.exe "$work/install/" && echo 1.0 > "$work/install/version.txt"
cp stubs/ColdGuard.exe "$work/staging/payload/" && echo 2.0 > "$work/staging/payload/version.txt"
echo updater > "$work/staging/payload/ColdGuard.Updater.exe"
echo "what is new" > "$work/staging/payload/docs/changes.txt"
(cd "$work/staging" && zip -qr ../update.zip payload)
sleep 1 & host=$!
code=0
dotnet run --project src -- --pid "$host" --package "$work/update.zip" --target "$work/install" \
  --exe "$work/install/ColdGuard.exe" || code=$?
echo "exit code: $code"
echo "installed version: $(cat "$work/install/version.txt")"
