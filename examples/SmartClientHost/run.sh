#!/bin/bash
# Builds and starts the example host on the sample metadata (or the file given), under Xvfb when
# there is no display. The renderer stand-in's lines go to standard output.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -clp:ErrorsOnly >&2
run=(mono bin/Debug/net48/SmartClientHost.exe "${1:-sample-metadata.txt}")
if [ -n "${DISPLAY:-}" ]; then exec "${run[@]}"; else exec xvfb-run -a "${run[@]}"; fi
