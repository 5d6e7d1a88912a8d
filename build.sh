#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb, gcc from Debian; needs root), builds Quavador.sln and the
# user32 stand-in (stubs/user32/libuser32.so, found through LD_LIBRARY_PATH).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null || ! command -v gcc >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth gcc >/dev/null
fi
dotnet build Quavador.sln -nologo -v quiet
gcc -shared -fPIC -O2 -o stubs/user32/libuser32.so stubs/user32/user32.c
