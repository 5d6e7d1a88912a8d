#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb from Debian; needs root) and builds Quavador.sln.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth >/dev/null
fi
dotnet build Quavador.sln -nologo -v quiet
