#!/usr/bin/env bash
# Builds everything, then runs every test inside an isolated network namespace (loopback only, with
# IPv4 multicast routed to it), so mDNS and AES67 multicast never leave this machine.
set -euo pipefail
cd "$(dirname "$0")"
stubs/ndi/build.sh
dotnet build MediaNode.sln
# The stand-in sound card (stubs/alsa): PortAudio lists it as "medianode_file".
export ALSA_CONFIG_PATH="$PWD/stubs/alsa/asound.conf"
exec unshare -rn sh -c 'ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo && exec dotnet test MediaNode.sln --no-build "$@"' isolated "$@"
