# Sourced by run.sh and tests/run.sh: builds the stand-ins of stubs/ and points this shell at them,
# with $HOME as the stand-in Windows user profile (registry, installation folder, Desktop), which
# stays between runs. WSL_STAND_IN=missing makes a new profile start without WSL.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
build="$stubs/build"
mkdir -p "$build/downloads"
[ "$build/libwindows.so" -nt "$stubs/windows.c" ] || gcc -shared -fPIC -O2 -Wall -o "$build/libwindows.so" "$stubs/windows.c" || return 1
[ "$build/wsl.exe" -nt "$stubs/wsl.cs" ] || mcs -nologo -out:"$build/wsl.exe" "$stubs/wsl.cs" || return 1
# The Ubuntu image stand-in (the folders the engine uses), the SHA256SUMS that its publisher puts
# beside it, and the WSL package stand-in: the folder that the download setting points at.
if [ ! -f "$build/downloads/SHA256SUMS" ]; then
  image=$(mktemp -d)
  mkdir -p "$image/etc" "$image/home" "$image/opt" "$image/root" "$image/tmp"
  printf 'PRETTY_NAME="Ubuntu 24.04 LTS (stand-in)"\nVERSION_ID="24.04"\n' > "$image/etc/os-release"
  tar -czf "$build/downloads/ubuntu-noble-wsl-amd64-ubuntu24.04lts.rootfs.tar.gz" -C "$image" . || return 1
  rm -rf "$image"
  echo "Windows Subsystem for Linux package stand-in" > "$build/downloads/wsl.2.4.13.0.x64.msi"
  (cd "$build/downloads" && sha256sum -b ubuntu-*.tar.gz > SHA256SUMS)
fi
unset XDG_DATA_HOME XDG_CONFIG_HOME
mkdir -p "$HOME/.mono" "$HOME/Desktop"
printf '<configuration>\n  <dllmap dll="kernel32.dll" target="%s" />\n  <dllmap dll="user32.dll" target="%s" />\n</configuration>\n' \
  "$build/libwindows.so" "$build/libwindows.so" > "$HOME/.mono/config"
# The Windows build that Engine.CheckWindows reads, in Mono's machine registry.
export MONO_REGISTRY_PATH="$HOME/.mono/machine-registry"
key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows nt/currentversion"
mkdir -p "$key"
[ -f "$key/values.xml" ] || printf '<values>\n<value name="CurrentBuildNumber"\ntype="string">19045</value>\n</values>\n' > "$key/values.xml"
if [ ! -d "$HOME/.wsl-stand-in" ]; then
  mkdir -p "$HOME/.wsl-stand-in"
  [ "${WSL_STAND_IN:-}" = missing ] || touch "$HOME/.wsl-stand-in/installed"
fi
# MONO_IOMAP lets the program's Windows paths (backslashes) stand.
export PATH="$stubs/bin:$build:$PATH" HULLCFD_DOWNLOADS="$build/downloads" MONO_IOMAP=all
