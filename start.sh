#!/usr/bin/env bash
# Builds and starts velvoVel on 127.0.0.1: the stand-ins of stubs/ (SQL Server on a fresh database with the reference
# rows and the tests' card holders, push service, card processor), then the site under fastcgi-mono-server4 behind
# nginx at http://127.0.0.1:8080/. Ctrl-C stops everything.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
run=/tmp/velvoVel
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/Web.config | sed 's/&lt;/</g; s/&gt;/>/g'; }

dotnet build velvoVel.sln -nologo -v quiet
rm -rf "$run/velvoVel.db"* "$run/mail" "$run/csfiles" "$run/push.log"
mkdir -p "$run/logs" "$run/mail" "$run/csfiles"
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT

wait_port() { for _ in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 0.2; done; echo "port $1 did not open" >&2; exit 1; }

dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 "$run/velvoVel.db" db/schema.sql db/data.sql tests/velvoVel.Tests/testdata.sql > "$run/logs/sqlserver.log" 2>&1 &
wait_port 14330
dotnet stubs/PushService/bin/Debug/net10.0/PushService.dll 18081 "$run/push.log" > "$run/logs/pushservice.log" 2>&1 &
dotnet stubs/CardProcessor/bin/Debug/net10.0/CardProcessor.dll 18082 "Data Source=127.0.0.1,14330;User ID=velvoVel;Password=velvoVel;Encrypt=False" \
    "$(setting ZPK)" "$(setting CVC_ENCRYPTION_KEY)" tests/velvoVel.Tests/cards.txt > "$run/logs/cardprocessor.log" 2>&1 &
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > "$run/logs/fastcgi.log" 2>&1 &
nginx -p "$root/" -c deploy/nginx.conf &
wait_port 18081; wait_port 18082; wait_port 9000; wait_port 8080
echo "velvoVel is serving http://127.0.0.1:8080/ (logs in $run/logs, mail in $run/mail, pushes in $run/push.log)"
wait
