#!/usr/bin/env bash
# Starts Azurite's blob service and the token service stub (stubs/TokenService) on 127.0.0.1,
# waits until both answer, runs the given command (or waits for Ctrl-C) and stops both.
set -e
cd "$(dirname "$0")"
rm -rf .run && mkdir -p .run/azurite .run/registry
export MONO_REGISTRY_PATH="$PWD/.run/registry" TOKEN_SERVICE_URL=http://127.0.0.1:5080/
dotnet build stubs/TokenService -v q -nologo -o .run/stub
trap 'kill $pids 2>/dev/null; wait' EXIT
node node_modules/azurite/dist/src/blob/main.js --blobHost 127.0.0.1 --blobPort 10000 \
    --location .run/azurite --skipApiVersionCheck --loose --disableTelemetry > .run/azurite.log &
pids=$!
(cd stubs/TokenService && exec dotnet ../../.run/stub/TokenService.dll --urls ${TOKEN_SERVICE_URL%/}) > .run/stub.log &
pids="$pids $!"
for url in http://127.0.0.1:10000/ $TOKEN_SERVICE_URL; do
    for i in $(seq 60); do curl -s -o /dev/null $url && continue 2; sleep 1; done
    echo "$url does not answer"; exit 1
done
echo "Azurite on 127.0.0.1:10000, token service on $TOKEN_SERVICE_URL"
if [ $# -gt 0 ]; then "$@"; else wait; fi
