#!/usr/bin/env bash
# Starts the stand-ins in the background (unless they already answer) and waits until they listen.
# Usage: bash stubs/start.sh [facebook-data.json] [sheets-data-folder]
set -uo pipefail
cd "$(dirname "$0")/.."
if curl -s -o /dev/null http://127.0.0.1:8090/; then exit 0; fi
dotnet build stubs/Stubs.csproj -v q -nologo >/dev/null || exit 1
mkdir -p "${2:-stubs/data}"
nohup dotnet stubs/bin/Debug/net10.0/Stubs.dll --facebook-data "${1:-stubs/sample-facebook.json}" --data "${2:-stubs/data}" \
    > "${2:-stubs/data}/stubs.log" 2>&1 &
for i in $(seq 1 60); do
    curl -s -o /dev/null http://127.0.0.1:8090/ && exit 0
    sleep 1
done
echo "stand-ins did not start" >&2
exit 1
