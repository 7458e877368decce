#!/usr/bin/env bash
# Starts the help desk on http://127.0.0.1:${PORT:-5000} with what it needs: PostgreSQL, the SQL Server stand-in,
# the mail stand-ins (stubs/Mail/start-mail.sh), the outside HTTP services' stand-in and the static files from the npm registry.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/SqlServer/start-db.sh
bash stubs/Mail/start-mail.sh
bash stubs/HttpServices/start.sh
bash fetch-static.sh
cd src
echo "HelpDesk: http://127.0.0.1:${PORT:-5000}/ (first sign-in: admin / admin)"
exec dotnet run --urls "http://127.0.0.1:${PORT:-5000}"
