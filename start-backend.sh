#!/usr/bin/env bash
# Starts the dashboard backend on http://127.0.0.1:${PORT:-5000}: MariaDB up with the schema loaded
# into the company database ${TALNOMEX_DB:-talnomex}, the stand-in outside services of
# stubs/ExternalApis on http://127.0.0.1:${STUBS_PORT:-5081}, and every "ExternalApis:*" base URL
# of src/appsettings.json (and OilMarketingApi:BaseUrl) pointed at them.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-5000} STUBS_PORT=${STUBS_PORT:-5081} DB=${TALNOMEX_DB:-talnomex}
bash .ci/services-up
mariadb -e "CREATE DATABASE IF NOT EXISTS \`$DB\`" && mariadb "$DB" < src/Database/schema.sql
python3 -c "import sqlite3; sqlite3.connect('src/uploadsdb.db').executescript(open('src/Database/uploadsdb.sql').read())"
export ConnectionStrings__DefaultConnection="Server=127.0.0.1;Port=3306;Database=$DB;User ID=talnomex;Password=talnomex;"
mkdir -p App_Data && { [ -s App_Data/token_signing.key ] || head -c 32 /dev/urandom | base64 >App_Data/token_signing.key; }
export TALNOMEX_TOKEN_SIGNING_KEY="${TALNOMEX_TOKEN_SIGNING_KEY:-$(cat App_Data/token_signing.key)}"  # one session-token key for backend and terminal
dotnet build stubs/ExternalApis -v q -nologo
(dotnet run --no-build --project stubs/ExternalApis -- --urls "http://127.0.0.1:$STUBS_PORT" >"/tmp/talnomex-stubs-$STUBS_PORT.log" 2>&1 &)
eval "$(STUBS_PORT=$STUBS_PORT python3 -c '
import json, os
port = os.environ["STUBS_PORT"]
for k in json.load(open("src/appsettings.json")).get("ExternalApis", {}):
    print(f"export ExternalApis__{k}=http://127.0.0.1:{port}/{k}")
')"
export OilMarketingApi__BaseUrl="http://127.0.0.1:$STUBS_PORT/OilMarketing"
exec dotnet run --project src --urls "http://127.0.0.1:$PORT"
