#!/usr/bin/env bash
# Starts the forecourt terminal (src/JALRODEX/Terminal) on http://127.0.0.1:${PORT:-5103}: MariaDB up
# with the terminal's cloud company database ${TERMINAL_CLOUD_DB:-talnomex_terminal_cloud} and
# MasterFuel database ${TERMINAL_MASTERFUEL_DB:-talnomex_terminal_masterfuel} loaded, the stand-in
# outside services of stubs/ExternalApis on http://127.0.0.1:${STUBS_PORT:-5082}, and every
# "ExternalApis:*" base URL of the terminal's appsettings.json pointed at them.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-5103} STUBS_PORT=${STUBS_PORT:-5082}
CLOUD_DB=${TERMINAL_CLOUD_DB:-talnomex_terminal_cloud} MF_DB=${TERMINAL_MASTERFUEL_DB:-talnomex_terminal_masterfuel}
bash .ci/services-up
mariadb -e "CREATE DATABASE IF NOT EXISTS \`$CLOUD_DB\`; CREATE DATABASE IF NOT EXISTS \`$MF_DB\`; CREATE DATABASE IF NOT EXISTS stdbserver;"
mariadb "$CLOUD_DB" < src/JALRODEX/Terminal/Data/cloud.sql
mariadb "$MF_DB" < src/JALRODEX/Terminal/Data/masterfuel.sql
export ConnectionStrings__DefaultConnection="Server=127.0.0.1;Port=3306;Database=$CLOUD_DB;User ID=talnomex;Password=talnomex;"
export ConnectionStrings__StdbServerConnection="Server=127.0.0.1;Port=3306;Database=stdbserver;User ID=talnomex;Password=talnomex;"
export MasterFuelConnection__Server=127.0.0.1 MasterFuelConnection__Database="$MF_DB"
export StdbFallbackServer=127.0.0.1
mkdir -p App_Data && { [ -s App_Data/token_signing.key ] || head -c 32 /dev/urandom | base64 >App_Data/token_signing.key; }
export TALNOMEX_TOKEN_SIGNING_KEY="${TALNOMEX_TOKEN_SIGNING_KEY:-$(cat App_Data/token_signing.key)}"  # one session-token key for backend and terminal
dotnet build stubs/ExternalApis -v q -nologo
(dotnet run --no-build --project stubs/ExternalApis -- --urls "http://127.0.0.1:$STUBS_PORT" >"/tmp/talnomex-stubs-$STUBS_PORT.log" 2>&1 &)
eval "$(STUBS_PORT=$STUBS_PORT python3 -c '
import json, os
port = os.environ["STUBS_PORT"]
for k in json.load(open("src/JALRODEX/Terminal/appsettings.json")).get("ExternalApis", {}):
    print(f"export ExternalApis__{k}=http://127.0.0.1:{port}/{k}")
')"
exec dotnet run --project src/JALRODEX/Terminal --urls "http://127.0.0.1:$PORT"
