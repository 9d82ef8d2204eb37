#!/usr/bin/env bash
# Runs the MTC service (fenrilio.mtc.service.exe under mono-service, in the foreground; Ctrl+C or
# SIGTERM stops it) with FOLDER in place of the service's configuration folder. Under Mono,
# Utils.ConfigurationPath is /usr/share/FenrilioMtc/Configuration/, one fixed folder per machine:
# here FOLDER is bind-mounted over /usr/share/FenrilioMtc in a private mount namespace, so each
# instance (a hub, a client, a test) has its own FOLDER/Configuration/configuration.xml and
# FOLDER/Configuration/Data/mtc.db. The ptyshim.so built beside the stand-in device lets Mono's
# SerialPort open a pty; es-AR is the culture the core parses dates and decimals in.
# Needs root (unshare, mount) and `dotnet build Fenrilio.sln` first.
# Usage: 004_fenriliomtccore/service/mtc-service.sh FOLDER
set -euo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd)
folder=$(mkdir -p "$1" && cd "$1" && pwd)
mkdir -p /usr/share/FenrilioMtc
export MONO_IOMAP=all LANG=es_AR.UTF-8 LD_PRELOAD="$root/stubs/MtcDevice/bin/Debug/net48/ptyshim.so"
exec unshare -m bash -c 'mount --bind "$1" /usr/share/FenrilioMtc && exec mono-service --debug -l:"$1/service.lock" "$2"' \
    mtc-service "$folder" "$root/004_fenriliomtccore/service/bin/Debug/net48/fenrilio.mtc.service.exe"
