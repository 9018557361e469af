#!/usr/bin/env bash
# Starts the dashboard backend on http://127.0.0.1:5000: MariaDB up with the schema loaded, the
# stand-in outside services of stubs/ExternalApis on http://127.0.0.1:5081, and every
# "ExternalApis:*" base URL of src/appsettings.json pointed at them.
set -euo pipefail
cd "$(dirname "$0")"
bash .ci/services-up
dotnet build stubs/ExternalApis -v q -nologo
(dotnet run --no-build --project stubs/ExternalApis -- --urls http://127.0.0.1:5081 >/tmp/talnomex-stubs.log 2>&1 &)
eval "$(python3 -c '
import json
for k in json.load(open("src/appsettings.json")).get("ExternalApis", {}):
    print(f"export ExternalApis__{k}=http://127.0.0.1:5081/{k}")
')"
exec dotnet run --project src --urls http://127.0.0.1:5000
