#!/usr/bin/env bash
# Starts the help desk on http://127.0.0.1:${PORT:-5000} with what it needs: PostgreSQL and the SQL Server stand-in.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/SqlServer/start-db.sh
cd src
echo "HelpDesk: http://127.0.0.1:${PORT:-5000}/ (first sign-in: admin / admin)"
exec dotnet run --urls "http://127.0.0.1:${PORT:-5000}"
