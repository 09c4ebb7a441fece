#!/usr/bin/env bash
# Builds TelriTro and its tests, runs the tests under Mono and prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/TelriTro.Tests.csproj -nologo -v q
bash stubs/build.sh tests/bin/Debug/net48
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
MONO_PATH=stubs/bin/gac mono "$runner" tests/bin/Debug/net48/TelriTro.Tests.dll -xml tests/bin/results.xml || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("tests/bin/results.xml").getroot().find("assembly")
print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors"))))
PY
exit $status
