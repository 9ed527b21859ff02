#!/bin/bash
# The test command: builds HullCFD.exe, the stand-ins and the tests, then runs the tests under Mono
# with a throwaway HOME as the stand-in Windows profile, never the machine's own.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/HullCFD.Tests -nologo -v quiet
export DOTNET_CLI_HOME="$HOME" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
HOME=$(mktemp -d)
trap 'rm -rf "$HOME"' EXIT
. stubs/env.sh
dotnet test tests/HullCFD.Tests --no-build -nologo "$@"
