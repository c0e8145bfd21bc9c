#!/usr/bin/env bash
# Builds and starts 上海直报 with the stand-ins it needs: the local database (made from
# src/schema.sql and src/settings.sql when missing), the JK database stand-in and the SMS /
# chat-room stand-in server (records in records/). Runs under xvfb-run when there is no display.
set -euo pipefail
cd "$(dirname "$0")"
# Under faketime only the program takes the fake clock (its monotonic clock stays real, as in the tests):
# the build, the stand-in server and Xvfb keep the real one.
fake=${LD_PRELOAD:-}
unset LD_PRELOAD
dotnet build src/CompanyServer.csproj -nologo -v q
bin=src/bin/Debug/net48
[ -f "$bin/yqzb.db" ] || cat src/schema.sql src/settings.sql | sqlite3 -cmd "PRAGMA journal_mode=WAL" "$bin/yqzb.db"
[ -f "$bin/jk.db" ] || sqlite3 -cmd "PRAGMA journal_mode=WAL" "$bin/jk.db" < stubs/jk/jk_schema.sql
python3 stubs/sms_room_server.py 18080 "$PWD/records" $$ &
server=$!
trap 'kill $server' EXIT
export MONO_IOMAP=all
program=(env ${fake:+LD_PRELOAD="$fake" DONT_FAKE_MONOTONIC=1} mono "$bin/CompanyServer.exe" "$@")
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a "${program[@]}"
else
  "${program[@]}"
fi
