#!/usr/bin/env bash
# Builds, then starts QuavadorStart as a user would: in a folder of its own (default ./run) holding
# QuavadorStart with its libraries, QuavadorFramework.exe.config and the QuavadorFramework.exe
# stand-in, against the SQL Server stand-in loaded with QuavadorDb.sql. Arguments go to QuavadorStart.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
bash "$root/build.sh"
folder=${QUAVADOR_RUN_FOLDER:-$root/run}
port=${QUAVADOR_SQL_PORT:-14330}
rm -rf "$folder"
mkdir -p "$folder/eventlog"
cp -r "$root/002_Quavador/src/QuavadorAutoUpgr/bin/Debug/net48/." "$folder/"
cp "$root/stubs/QuavadorFramework/bin/Debug/net48/QuavadorFramework.exe" "$folder/"
# The DPAPI stand-in, for a QuavadorFramework.exe.config whose connectionStrings are protected.
cp "$root/stubs/DataProtection/bin/Debug/net48/DataProtectionConfigurationProvider.dll" "$folder/"
sed -i 's|</configuration>|<configProtectedData><providers><remove name="DataProtectionConfigurationProvider" /><add name="DataProtectionConfigurationProvider" type="Stubs.DataProtectionConfigurationProvider, DataProtectionConfigurationProvider" /></providers></configProtectedData></configuration>|' "$folder/QuavadorStart.exe.config"
sed -i "s|key=\"Server\" value=\"[^\"]*\"|key=\"Server\" value=\"127.0.0.1,$port\"|" "$folder/QuavadorFramework.exe.config"
pid=$(bash "$root/sqlserver.sh" "$port" "$folder/data" --init QuavadorDb "$folder/QuavadorDb.sql")
trap 'kill $pid' EXIT
cd "$folder"
LD_LIBRARY_PATH="$root/stubs/user32" MONO_IOMAP=all LANG=en_US.UTF-8 MONO_EVENTLOG_TYPE="local:$folder/eventlog" xvfb-run -a mono QuavadorStart.exe "$@"
sleep 1
echo "== QuavadorFramework.started"; cat QuavadorFramework.started
echo "== event log"; find eventlog -type f -name '*.log' -exec cat {} +
