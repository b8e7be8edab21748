#!/usr/bin/env bash
# Starts Azurite (tools/azurite.sh), the cloud stand-in (stubs/CloudStandIn) on 127.0.0.1:5099 and
# the API on 127.0.0.1:5080 with the Local settings that point sign-in, Graph, the app's managed
# identity, GitHub, the licence server and Azure Storage at them.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build stubs/CloudStandIn/CloudStandIn.csproj -v q -nologo
dotnet build AppRequestPortal.API/AppRequestPortal.API.csproj -v q -nologo

command -v msiinfo >/dev/null || { apt-get update -qq && apt-get install -y -qq msitools >/dev/null; }
azurite=$(bash tools/azurite.sh)
dotnet run --no-build --project stubs/CloudStandIn/CloudStandIn.csproj --urls http://127.0.0.1:5099 &
standin=$!
trap 'kill $standin $azurite 2>/dev/null || true' EXIT

export ASPNETCORE_ENVIRONMENT=Local
export IDENTITY_ENDPOINT=http://127.0.0.1:5099/msi/token
export IDENTITY_HEADER=stand-in-identity
dotnet run --no-build --project AppRequestPortal.API/AppRequestPortal.API.csproj --urls http://127.0.0.1:5080
