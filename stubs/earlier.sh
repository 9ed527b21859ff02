#!/bin/bash
# Makes an earlier installation by hand in the stand-in profile of $HOME, as the earlier installer
# left one, so that the earlier-installation jobs can be tried: the distribution MidaTia-HullCFD
# registered at <EarlierInstall.Root>/runtimes/MidaTia-HullCFD with projects in its workspace, and
# windows-installation.json naming it. Root is written as the program spells it under Mono.
set -e
. "$(dirname "${BASH_SOURCE[0]}")/env.sh"
root="$HOME/.local/share/MidaTia\\HullCFD"
mkdir -p "${root//\\//}/runtimes"
mono "$build/wsl.exe" --import MidaTia-HullCFD "$root/runtimes/MidaTia-HullCFD" "$(ls "$HULLCFD_DOWNLOADS"/ubuntu-*.tar.gz)" --version 2
mono "$build/wsl.exe" --distribution MidaTia-HullCFD --user root --cd / --exec /bin/sh -c \
  'cd /home && mkdir -p midatia/.local/share/MidaTia-HullCFD/workspace/hull-a/mesh && cd midatia/.local/share/MidaTia-HullCFD/workspace &&
   echo "{\"speed\": 12}" > hull-a/case.json && head -c 200000 /dev/urandom > hull-a/mesh/points.bin && ln -s case.json hull-a/latest'
mono "$build/wsl.exe" --terminate MidaTia-HullCFD
printf '{"distribution": "MidaTia-HullCFD", "workspace": "/home/midatia/.local/share/MidaTia-HullCFD/workspace"}\n' > "${root//\\//}/windows-installation.json"
