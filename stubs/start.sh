#!/usr/bin/env bash
# Starts the program on this machine with the stand-ins: builds, starts the API stand-in on
# 127.0.0.1:5080 (its lines go to standard error), and runs the program pointed at it, with the
# example audio endpoint file (or AUDIO_ENDPOINTS_FILE) and telemetry kept on this machine.
# Standard input and output are the program's: JSON lines, as the exam application speaks them.
set -e
cd "$(dirname "$0")/.."
dotnet build Proctoring.slnx -v q -nologo >&2
dotnet stubs/ApiServer/bin/Debug/net10.0/ApiServer.dll >&2 &
api=$!
trap 'kill $api' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; do sleep 0.2; done
export PROCTORING_API_HOST=http://127.0.0.1:5080 PROCTORING_LOGIN_HOST=http://127.0.0.1:5080
export AUDIO_ENDPOINTS_FILE="${AUDIO_ENDPOINTS_FILE:-$PWD/stubs/WindowsHosts/endpoints.json}"
dotnet src/bin/Debug/net10.0/MelleVo.Proctoring.dll \
  "--ApplicationInsights:ConnectionString=InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=http://127.0.0.1:9/;LiveEndpoint=http://127.0.0.1:9/" \
  --ApplicationInsights:EnableAzureInstanceMetadataTelemetryModule=false
