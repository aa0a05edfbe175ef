#!/usr/bin/env bash
# Runs every job of the example in order, on the stand-ins: the Azure AD import, the XML export and
# the XML import tool. The census is made from census.sql in the work folder when it has none, so a
# second run finds the rule already run. Usage: examples/run.sh [work folder, default examples/work]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=$(mkdir -p "${1:-$here/work}" && cd "${1:-$here/work}" && pwd)
command -v sqlite3 >/dev/null || { apt-get update -qq && apt-get install -y -qq sqlite3; }

dotnet build "$here/../RecordImporter.sln" -v q -nologo
example() { (cd "$work" && dotnet "$here/RecordImporter.Example/bin/Debug/net10.0/RecordImporter.Example.dll" "$@"); }

if [ ! -f "$work/census.db" ]; then sqlite3 "$work/census.db" < "$here/census.sql"; fi
printf 'User=importer\nCenSessionFile=census.db\n' > "$work/logon.txt"
export CENSUS_LOGON_FILE="$work/logon.txt"

dotnet "$here/../stubs/GraphStandIn/bin/Debug/net10.0/GraphStandIn.dll" "$here/directory.json" &
graph=$!
trap 'kill $graph' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/5480) 2>/dev/null && break; sleep 0.1; done

echo "== azure: MSGraphImporter.GetAzureUsers"
example azure
sqlite3 -header -column "$work/census.db" "SELECT * FROM Users" \
  "SELECT nID, tName, Enabled, dLastRun, TotalAdded, TotalSynchronized, TotalImported, Errors FROM MC_EMPLOYEES"

echo "== xml: Converter.ConvertToVNXML"
example xml "$work/xml"
for f in "$work"/xml/*.xml; do echo "-- $f"; cat "$f"; echo; done

echo "== tool: XMLImportToolManager.Run"
cp "$here/../stubs/MqAccounts.sh" "$work/C:\\Program Files (x86)\\Vector\\ConnectTools\\MqAccounts.exe"
example tool 1
echo "-- the stand-in received:"
cat "$work/import-tool.log"
