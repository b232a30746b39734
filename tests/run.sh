#!/usr/bin/env bash
# Builds everything, starts the stand-ins and runs all tests under Mono in a virtual display.
# Ends with the line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build Tools.slnx -v q -nologo -nodeReuse:false || exit 1
bash stubs/start.sh || exit 1
out=$(mktemp -d)
xvfb-run -a -s "-screen 0 1280x1024x24" mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe \
    tests/bin/Debug/net48/Tests.dll -noshadow -xml "$out/results.xml" "$@"
code=$?
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
total, failed, skipped = int(a.get("total")), int(a.get("failed")) + int(a.get("errors", 0)), int(a.get("skipped"))
print(f"{total - failed - skipped} passed, {failed} failed" + (f", {skipped} skipped" if skipped else ""))
PY
exit $code
