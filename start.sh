#!/usr/bin/env bash
# Starts the cloud stand-in (stubs/CloudStandIn) on 127.0.0.1:5099 and the API on 127.0.0.1:5080
# with the Local settings that point sign-in, Graph and the app's managed identity at the stand-in.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build stubs/CloudStandIn/CloudStandIn.csproj -v q -nologo
dotnet build 001_AppRequestPortalAPI/AppRequestPortal.API.csproj -v q -nologo

dotnet run --no-build --project stubs/CloudStandIn/CloudStandIn.csproj --urls http://127.0.0.1:5099 &
standin=$!
trap 'kill $standin 2>/dev/null' EXIT

export ASPNETCORE_ENVIRONMENT=Local
export IDENTITY_ENDPOINT=http://127.0.0.1:5099/msi/token
export IDENTITY_HEADER=stand-in-identity
dotnet run --no-build --project 001_AppRequestPortalAPI/AppRequestPortal.API.csproj --urls http://127.0.0.1:5080
