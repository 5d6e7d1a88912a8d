#!/usr/bin/env bash
# Starts the SQL Server stand-in in the background: sqlserver.sh <port> <data folder> [--init <database> <script>]...
# Prints its process id once it accepts connections on 127.0.0.1:<port>.
set -euo pipefail
port=$1
dll="$(cd "$(dirname "$0")" && pwd)/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll"
dotnet "$dll" 127.0.0.1 "$@" >&2 &
pid=$!
for _ in $(seq 100); do
  if (echo >"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "$pid"; exit 0; fi
  kill -0 "$pid" 2>/dev/null || exit 1
  sleep 0.2
done
kill "$pid"; exit 1
