#!/usr/bin/env bash
# Builds FileAgent (with the native stand-ins from stubs/) and starts it under Mono. Arguments pass
# through, for example: bash start.sh --scan /some/folder
# Without a display it runs in a virtual one (xvfb-run). Explorer is the stand-in in stubs/explorer.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/FileAgent.WinForms/FileAgent.WinForms.csproj" -nologo -v q
export PATH="$here/stubs/explorer:$PATH"
program="$here/FileAgent.WinForms/bin/Debug/net48/FileAgent.WinForms.exe"
if [ -n "${DISPLAY:-}" ]; then
  exec mono "$program" "$@"
fi
exec xvfb-run -a -s "-screen 0 1600x1000x24" mono "$program" "$@"
