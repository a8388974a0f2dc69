#!/usr/bin/env bash
# Starts the program: stubs/Api (the API replacement) on 127.0.0.1 with its seed, then the app's
# head on the phone stand-in, reading typed commands from standard input. The server stops when
# the head ends. Settings: RENRITEC_PORT (default 5080), RENRITEC_DATA (default ./.data).
set -euo pipefail
cd "$(dirname "$0")"
port=${RENRITEC_PORT:-5080}
dotnet build -nologo -v q -clp:ErrorsOnly stubs/Api/Api.csproj >&2
dotnet build -nologo -v q -clp:ErrorsOnly RenriTec/Head/Head.csproj >&2
dotnet stubs/Api/bin/Debug/net10.0/Api.dll --urls "http://127.0.0.1:$port" --seed stubs/Api/seed.json >/dev/null 2>&1 &
api=$!
trap 'kill $api 2>/dev/null' EXIT
for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
export RENRITEC_API="http://127.0.0.1:$port"
export RENRITEC_DATA=${RENRITEC_DATA:-$PWD/.data}
dotnet RenriTec/Head/bin/Debug/net10.0/RenriTec.Head.dll
