#!/bin/bash
# The start command: builds HullCFD.exe and runs it under Mono with the stand-ins of stubs/ (see
# README.md), keeping the stand-in Windows profile in $HOME between runs; under Xvfb where there
# is no display. It takes the program's own options: none, --open, --serve, --install-engine,
# --remove, --resume, --verify, --enable-wsl ARG GUID.
set -e
cd "$(dirname "$0")"
mkdir -p "$HOME"
dotnet build src/HullCFD.csproj -nologo -v quiet >&2
. stubs/env.sh
exe="$PWD/src/bin/Debug/net48/HullCFD.exe"
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; fi
exec xvfb-run -a mono "$exe" "$@"
