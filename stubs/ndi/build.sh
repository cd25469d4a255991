#!/usr/bin/env bash
# Builds the stand-in NDI runtime (out/libndi.so.6) and the stand-in PTZ camera (out/ndi-ptz-camera).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
gcc -O2 -Wall -Wextra -shared -fPIC -fvisibility=hidden -pthread -o out/libndi.so.6 ndi_stub.c
gcc -O2 -Wall -Wextra -pthread -o out/ndi-ptz-camera ptz_camera.c -Lout -l:libndi.so.6 -Wl,-rpath,'$ORIGIN'
