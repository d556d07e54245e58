#!/usr/bin/env bash
# Starts the backend stand-in on this machine, points the add-in's settings (backend URL and key,
# as its Configurar dialog stores them) at it, and runs the host on a model with one command.
# Usage: example/start.sh <model file> [SyncBom|EditProperties|EnsureProperties|Configurar] [api key]
set -u
cd "$(dirname "$0")/.."
bin=bin/Debug/net48
port=${PORT:-8765}
boms=${BOM_FOLDER:-/tmp/boms-recibidas}
mono stubs/backend/$bin/Backend.exe "$port" stubs/backend/rules.json "$boms" &
backend=$!
trap 'kill $backend' EXIT
csharp -e "var t = System.Reflection.Assembly.LoadFrom(\"src/$bin/OdooSyncAddIn.dll\").GetTypes().First(x => x.Name == \"OdooSyncAddIn\");
var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey((string)t.GetField(\"RegistrySubKey\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
k.SetValue(\"BackendUrl\", \"http://127.0.0.1:$port/api/v1/sync-bom\"); k.SetValue(\"ApiKey\", \"${3:-}\"); k.Close();"
if [ -n "${DISPLAY:-}" ]; then
  mono example/$bin/Host.exe "$1" ${2:-}
else
  xvfb-run -a mono example/$bin/Host.exe "$1" ${2:-}
fi
