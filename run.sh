#!/bin/sh
# Starts the program under Mono, as the installer starts it on Windows: ./run.sh -install,<OpenVPN folder>,<config folder>
# Mono's registry in $MONO_REGISTRY_PATH (default ./registry) stands in for the Windows registry;
# HKLM\SOFTWARE\Wow6432Node is made there, as every 64-bit Windows has it.
export MONO_IOMAP=all MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$PWD/registry}"
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/wow6432node"
exec mono "$(dirname "$0")/src/bin/Debug/net48/OpenVPNInstallation.exe" "$@"
