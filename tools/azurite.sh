#!/usr/bin/env bash
# Installs (once) and starts Azurite, the Azure Storage emulator, on its default local ports
# (blob 10000, queue 10001), which is where UseDevelopmentStorage=true points. Prints its PID.
set -euo pipefail
cd "$(dirname "$0")"
[ -x node_modules/.bin/azurite ] || npm ci --no-audit --no-fund >/dev/null
data=$(mktemp -d)
node_modules/.bin/azurite --silent --skipApiVersionCheck --location "$data" \
  --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 >/dev/null 2>&1 &
echo $!
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/10001) 2>/dev/null && exit 0
  sleep 0.2
done
echo "Azurite did not start" >&2
exit 1
