#!/usr/bin/env bash
# Builds TelriTro's stand-ins for Windows (stubs/bin: System.ServiceProcess, the service wrapper,
# the node/mkcert forwarder) and the sample payload, then lays them beside each TelriTro.exe
# folder given (default src/bin/Debug/net48): ZENLANIAWeb.exe and payload/.
# Usage: bash stubs/build.sh [--version V] [--module-version M] [FOLDER...]
# Needs mono-devel (mcs, sn), python3, openssl; the payload's node.exe and mkcert.exe hand on
# to Debian's node and mkcert (apt-get install -y nodejs mkcert).
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
version=1.0.0
module=1.2.0
folders=()
while [ $# -gt 0 ]; do
  case "$1" in
    --version) version="$2"; shift 2 ;;
    --module-version) module="$2"; shift 2 ;;
    *) folders+=("$1"); shift ;;
  esac
done
[ ${#folders[@]} -gt 0 ] || folders=("$stubs/../src/bin/Debug/net48")
out="$stubs/bin"
mkdir -p "$out/gac"
if [ ! -f "$out/framework.pub" ]; then
  sn -q -e /usr/lib/mono/gac/System.ServiceProcess/4.0.0.0__b03f5f7f11d50a3a/System.ServiceProcess.dll "$out/framework.pub"
fi
mcs -nologo -target:library -r:System.dll -keyfile:"$out/framework.pub" -delaysign+ \
  -out:"$out/gac/System.ServiceProcess.dll" "$stubs/src/ServiceProcess.cs"
mcs -nologo -r:System.Xml.dll -out:"$out/ServiceWrapper.exe" "$stubs/src/ServiceWrapper.cs"
mcs -nologo -out:"$out/Forward.exe" "$stubs/src/Forward.cs"
if [ ! -f "$out/icp-brasil-v10.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Amostra ICP-Brasil v10 (TelriTro)" \
    -keyout /dev/null -out "$out/icp-brasil-v10.pem" 2>/dev/null
fi
for folder in "${folders[@]}"; do
  mkdir -p "$folder"
  cp "$out/ServiceWrapper.exe" "$folder/ZENLANIAWeb.exe"
  python3 "$stubs/payload.py" "$version" "$module" "$out" "$folder/payload"
done
