#!/usr/bin/env bash
# Starts the database: PostgreSQL (Debian's package, installed when missing), then the SQL Server stand-in on
# 127.0.0.1,${SQLSTANDIN_PORT:-14330} (database ${SQLSTANDIN_DATABASE:-helpdesk}) in the background; it applies src/HelpDesk/Database/schema.sql to an empty database.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${SQLSTANDIN_PORT:-14330}
DB=${SQLSTANDIN_DATABASE:-helpdesk}
LOG=${SQLSTANDIN_LOG:-/tmp/sqlserver-standin.log}

if ! command -v pg_ctlcluster >/dev/null; then
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
VER=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$VER *main " || pg_createcluster "$VER" main >/dev/null
pg_lsclusters -h | grep -q "^$VER *main .*online" || pg_ctlcluster "$VER" main start
for i in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'helpdesk'\""
#SQLSTANDIN_FRESH (CI): a new empty database, which the stand-in fills with the schema, unless one is serving already
[ -z "${SQLSTANDIN_FRESH:-}" ] || (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null || su postgres -c "dropdb --if-exists $DB"
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = '$DB'\"" | grep -q 1 || su postgres -c "createdb $DB"

if (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; then echo "SQL Server stand-in already listening on 127.0.0.1,$PORT"; exit 0; fi
dotnet build -nologo -v q -c Release -o bin/standin SqlServer.csproj >/dev/null
nohup dotnet bin/standin/SqlServer.dll --port "$PORT" --schema ../../src/HelpDesk/Database/schema.sql >"$LOG" 2>&1 &
for i in $(seq 60); do
	if (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; then echo "SQL Server stand-in listening on 127.0.0.1,$PORT (log: $LOG)"; exit 0; fi
	sleep 1
done
cat "$LOG"; exit 1
