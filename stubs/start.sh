#!/usr/bin/env bash
# Stand-in for the web service, for local runs and tests: starts Azurite and the web stand-in in the background.
# Usage: eval "$(bash stubs/start.sh [--StandIn:SimVersion=N ...])"   (extra arguments go to the stand-in; progress goes to stderr,
# the environment the client needs goes to stdout and to stubs/.run/env.sh). Ports: STANDIN_HTTP_PORT, STANDIN_HTTPS_PORT,
# AZURITE_BLOB_PORT, AZURITE_QUEUE_PORT, AZURITE_TABLE_PORT. Stop with stubs/stop.sh.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="$HERE/.run"
HTTP_PORT="${STANDIN_HTTP_PORT:-80}"
HTTPS_PORT="${STANDIN_HTTPS_PORT:-443}"
BLOB_PORT="${AZURITE_BLOB_PORT:-10000}"
QUEUE_PORT="${AZURITE_QUEUE_PORT:-10001}"
TABLE_PORT="${AZURITE_TABLE_PORT:-10002}"
mkdir -p "$RUN/static"

log() { echo "$@" >&2; }
running() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
answers() { [ "$(curl -s -o /dev/null -w '%{http_code}' --max-time 2 "$1" || true)" != "000" ]; }
wait_for() {
  for _ in $(seq 1 120); do answers "$1" && return 0; sleep 0.5; done
  log "no answer from $1; see $2"; tail -n 30 "$2" >&2 || true; exit 1
}

for name in azurite webstandin; do running "$RUN/$name.pid" || rm -f "$RUN/$name.pid"; done

# Self-signed certificate for localhost, and a bundle of the system CAs plus it for SSL_CERT_FILE.
if [ ! -f "$RUN/localhost.crt" ] || [ ! -f "$RUN/localhost.key" ]; then
  log "making a self-signed certificate for localhost"
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$RUN/localhost.key" -out "$RUN/localhost.crt" 2>/dev/null
fi
SYSTEM_BUNDLE=/etc/ssl/certs/ca-certificates.crt
{ [ -f "$SYSTEM_BUNDLE" ] && cat "$SYSTEM_BUNDLE"; cat "$RUN/localhost.crt"; } > "$RUN/ca-bundle.crt"

# Azurite (npm package), in memory, on 127.0.0.1.
if [ ! -x "$RUN/node_modules/.bin/azurite" ]; then
  log "installing azurite with npm"
  npm install --prefix "$RUN" --no-audit --no-fund azurite > "$RUN/npm.log" 2>&1
fi
if answers "http://127.0.0.1:$QUEUE_PORT/" && ! running "$RUN/azurite.pid"; then
  log "a storage emulator already answers on 127.0.0.1:$QUEUE_PORT: using it (set AZURITE_*_PORT to start another)"
elif ! running "$RUN/azurite.pid"; then
  log "starting azurite"
  (cd "$RUN"; nohup ./node_modules/.bin/azurite --inMemoryPersistence --disableTelemetry --skipApiVersionCheck \
    --blobHost 127.0.0.1 --blobPort "$BLOB_PORT" --queueHost 127.0.0.1 --queuePort "$QUEUE_PORT" \
    --tableHost 127.0.0.1 --tablePort "$TABLE_PORT" > "$RUN/azurite.log" 2>&1 & echo $! > "$RUN/azurite.pid")
fi
wait_for "http://127.0.0.1:$QUEUE_PORT/" "$RUN/azurite.log"
[ ! -f "$RUN/azurite.pid" ] || running "$RUN/azurite.pid" || { log "azurite exited"; tail -n 20 "$RUN/azurite.log" >&2; exit 1; }
wait_for "http://127.0.0.1:$TABLE_PORT/" "$RUN/azurite.log"
wait_for "http://127.0.0.1:$BLOB_PORT/" "$RUN/azurite.log"

# The web stand-in.
if ! running "$RUN/webstandin.pid"; then
  log "building the web stand-in"
  dotnet build -c Release "$HERE/WebStandIn/WebStandIn.csproj" > "$RUN/build.log" 2>&1 || { tail -n 30 "$RUN/build.log" >&2; exit 1; }
  log "starting the web stand-in"
  (cd "$HERE/WebStandIn"; nohup dotnet bin/Release/net10.0/WebStandIn.dll \
    "--StandIn:HttpPort=$HTTP_PORT" "--StandIn:HttpsPort=$HTTPS_PORT" \
    "--StandIn:CertFile=$RUN/localhost.crt" "--StandIn:KeyFile=$RUN/localhost.key" "--StandIn:ClientZipFolder=$RUN/static" \
    "--Storage:BlobEndpoint=http://127.0.0.1:$BLOB_PORT/devstoreaccount1" \
    "--Storage:QueueEndpoint=http://127.0.0.1:$QUEUE_PORT/devstoreaccount1" \
    "--Storage:TableEndpoint=http://127.0.0.1:$TABLE_PORT/devstoreaccount1" \
    "$@" > "$RUN/webstandin.log" 2>&1 & echo $! > "$RUN/webstandin.pid")
fi
wait_for "http://127.0.0.1:$HTTP_PORT/api/wow/sim/version2" "$RUN/webstandin.log"
running "$RUN/webstandin.pid" || { log "the web stand-in exited"; tail -n 20 "$RUN/webstandin.log" >&2; exit 1; }
SIM_VERSION="$(curl -sf --cacert "$RUN/localhost.crt" "https://localhost:$HTTPS_PORT/api/wow/sim/version2")" \
  || { log "https://localhost:$HTTPS_PORT does not answer"; exit 1; }

# The client zip the driver installs, for the version the stand-in serves.
log "publishing the program and zipping it for version $SIM_VERSION"
bash "$HERE/zip.sh" "$SIM_VERSION"

# SSL_CERT_FILE is what .NET (OpenSSL) reads; curl reads CURL_CA_BUNDLE.
printf 'export SSL_CERT_FILE=%s\nexport CURL_CA_BUNDLE=%s\n' "$RUN/ca-bundle.crt" "$RUN/ca-bundle.crt" > "$RUN/env.sh"
log "stand-ins up: web http://127.0.0.1:$HTTP_PORT https://localhost:$HTTPS_PORT, azurite 127.0.0.1:$BLOB_PORT/$QUEUE_PORT/$TABLE_PORT"
log "client zips are served from $RUN/static at /amrbeta/client/; the client needs (also in $RUN/env.sh):"
cat "$RUN/env.sh"
