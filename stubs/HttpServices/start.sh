#!/usr/bin/env bash
# Starts the outside HTTP services' stand-in on 127.0.0.1:${HTTPSERVICES_PORT:-14380} in the background (log: ${HTTPSERVICES_LOG:-/tmp/httpservices.log}).
set -euo pipefail
cd "$(dirname "$0")"
PORT=${HTTPSERVICES_PORT:-14380}
LOG=${HTTPSERVICES_LOG:-/tmp/httpservices.log}

if (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; then echo "HTTP services stand-in already listening on 127.0.0.1:$PORT"; exit 0; fi
dotnet build -nologo -v q -c Release -o bin/standin HttpServices.csproj >/dev/null
nohup dotnet bin/standin/HttpServices.dll "$PORT" >"$LOG" 2>&1 &
for i in $(seq 30); do
	if (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; then echo "HTTP services stand-in listening on 127.0.0.1:$PORT (log: $LOG)"; exit 0; fi
	sleep 1
done
cat "$LOG"; exit 1
