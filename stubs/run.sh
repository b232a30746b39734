#!/usr/bin/env bash
# Builds everything, starts the stand-ins with the sample data, and starts one program in its own
# folder under Mono (in a virtual display when there is none).
# Usage: bash stubs/run.sh TalnoVelCore/bin/Debug/net48/TalnoVel.exe
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build Tools.slnx -v q -nologo -nodeReuse:false || exit 1
bash stubs/start.sh || exit 1
cd "$(dirname "$1")"
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1280x1024x24" mono "$(basename "$1")"
fi
exec mono "$(basename "$1")"
