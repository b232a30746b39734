#!/usr/bin/env bash
# Starts the stand-ins in the background (unless they already answer) and waits until they listen.
# Usage: bash stubs/start.sh [facebook-data.json] [sheets-data-folder]
set -uo pipefail
cd "$(dirname "$0")/.."
grep -q " smtp.gmail.com$" /etc/hosts || echo "127.0.0.1 smtp.gmail.com" >> /etc/hosts
if curl -s -o /dev/null http://127.0.0.1:8090/; then exit 0; fi
dotnet build stubs/Stubs.csproj -v q -nologo >/dev/null || exit 1
mkdir -p "${2:-stubs/data}"
# The stand-ins keep none of the caller's open files (such as a lock held around this script).
nohup dotnet stubs/bin/Debug/net10.0/Stubs.dll --facebook-data "${1:-stubs/sample-facebook.json}" --data "${2:-stubs/data}" \
    > "${2:-stubs/data}/stubs.log" 2>&1 3>&- 4>&- 5>&- 6>&- 7>&- 8>&- 9>&- &
for i in $(seq 1 60); do
    curl -s -o /dev/null http://127.0.0.1:8090/ && { cert-sync --quiet --user "${2:-stubs/data}/smtp.crt" >/dev/null; exit 0; }
    sleep 1
done
echo "stand-ins did not start" >&2
exit 1
