#!/usr/bin/env bash
# Starts the TelriTro installer window here with the stand-ins for Windows: stubs/path first on
# PATH (sc.exe, netsh.exe, netstat.exe, certutil.exe), stubs/bin/gac first on MONO_PATH (the
# System.ServiceProcess stand-in, for this run only), under xvfb-run when there is no DISPLAY.
# Builds TelriTro and the stand-ins first when they are missing.
# Usage: bash stubs/run-installer.sh   (service registry: $TELRITRO_SC_DIR, default /tmp/telritro-sc)
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
app="$stubs/../src/bin/Debug/net48"
[ -f "$app/TelriTro.exe" ] || dotnet build "$stubs/../src/TelriTro.csproj" -nologo -v q
[ -f "$app/ZENLANIAWeb.exe" ] && [ -d "$app/payload" ] || bash "$stubs/build.sh" "$app"
export PATH="$stubs/path:$PATH"
export MONO_PATH="$stubs/bin/gac${MONO_PATH:+:$MONO_PATH}"
export MONO_IOMAP=all
cd "$app"
if [ -n "${DISPLAY:-}" ]; then
  exec mono TelriTro.exe "$@"
fi
exec xvfb-run -a mono TelriTro.exe "$@"
