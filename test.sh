#!/usr/bin/env bash
# Builds and runs every test: installs msitools and Azurite where missing, starts Azurite for the
# packaging tests (the cloud stand-in is started by the tests themselves), then runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")"
command -v msiinfo >/dev/null || { apt-get update -qq && apt-get install -y -qq msitools >/dev/null; }
azurite=$(bash tools/azurite.sh)
trap 'kill $azurite 2>/dev/null || true' EXIT
dotnet test AppRequestPortal.sln
