#!/usr/bin/env bash
# Runs the client program against the stand-ins (start them first with stubs/start.sh): publishes it, sets up a client folder
# stubs/.run/client whose settings.json points the web, notifier and static hosts at this machine, and starts it there.
# Usage: bash stubs/client.sh worker | driver | debug     (CLIENT_DIR overrides the client folder)
set -euo pipefail
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="$HERE/.run"
CLIENT="${CLIENT_DIR:-$RUN/client}"
MODE="${1:-worker}"
source "$RUN/env.sh"
VERSION="$(curl -sf "https://localhost:${STANDIN_HTTPS_PORT:-443}/api/wow/sim/version2")"

# Publishes the program into $RUN/publish and zips it for the stand-in's static host (stubs/zip.sh).
bash "$HERE/zip.sh" "$VERSION"
mkdir -p "$CLIENT"
if [ ! -f "$CLIENT/settings.json" ]; then
  cat > "$CLIENT/settings.json" <<JSON
{
  "ClientUserSettings": {},
  "WowSettings": {
    "SimWebHost": "localhost",
    "SimNotifierHost": "localhost",
    "ClientStaticUrl": "https://localhost/amrbeta/client/"
  }
}
JSON
fi
case "$MODE" in
  worker)
    rm -rf "$CLIENT/version$VERSION"
    cp -r "$RUN/publish" "$CLIENT/version$VERSION"
    cd "$CLIENT/version$VERSION"
    exec ./garmetra worker "$VERSION";;
  driver|debug)
    # The driver runs from the client folder itself and installs versionN/ below it: from the zip that the stand-in serves
    # (stubs/zip.sh, run above and by stubs/start.sh, puts the published program there), or with debug by copying its own folder.
    cp -r "$RUN/publish/." "$CLIENT/"
    echo debian > "$CLIENT/runtime.txt"
    cd "$CLIENT"
    if [ "$MODE" = debug ]; then exec ./garmetra debug; else exec ./garmetra; fi;;
  *) echo "usage: $0 worker | driver | debug" >&2; exit 2;;
esac
