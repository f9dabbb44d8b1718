#!/usr/bin/env bash
# Builds and starts the example folder server on DIRECTORY, here on the stand-ins (the Windows DLLs, the
# native proxy): stubs/StandIns's launcher runs example/'s Example.exe. Browse it from another terminal
# with the Explorer stand-in: stubs/run-explorer.sh. The proxy listens on 127.0.0.1:$VALVIVAN_PROXY_PORT
# (default 48621).
# Usage: stubs/run-example.sh DIRECTORY
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dir=${1:?usage: stubs/run-example.sh DIRECTORY}
bash "$root/stubs/native/build.sh" "$root/stubs/native/bin" >/dev/null
dotnet build -v q -nologo "$root/stubs/StandIns/StandIns.csproj" >/dev/null
dotnet build -v q -nologo "$root/example/Example.csproj" >/dev/null
LD_LIBRARY_PATH="$root/stubs/native/bin" exec mono "$root/stubs/StandIns/bin/Debug/net48/StandIns.exe" \
    "$root/example/bin/Debug/net48/Example.exe" "$dir"
