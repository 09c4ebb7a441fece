#!/usr/bin/env bash
# Builds TelriTro and its tests, runs the tests under Mono and prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/TelriTro.Tests.csproj -nologo -v q
bash stubs/build.sh tests/bin/Debug/net48
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
# The window's test needs a display: xvfb-run gives one where there is none.
xvfb=(); [ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a)
MONO_PATH=stubs/bin/gac "${xvfb[@]}" mono "$runner" tests/bin/Debug/net48/TelriTro.Tests.dll -xml tests/bin/results.xml || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("tests/bin/results.xml").getroot().find("assembly")
print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors"))))
PY
exit $status
