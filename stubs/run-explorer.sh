#!/usr/bin/env bash
# Builds and starts the Explorer stand-in, connected to the folder server running on this machine
# (127.0.0.1:$VALVIVAN_PROXY_PORT, default 48621). Type help for its commands.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -v q -nologo "$root/stubs/Explorer/Explorer.csproj" >/dev/null
exec mono "$root/stubs/Explorer/bin/Debug/net48/Explorer.exe" "$@"
