#!/usr/bin/env bash
# Stand-in for the web service, for local runs and tests: publishes the program into stubs/.run/publish and puts the client zip
# the driver downloads, DraneNixClient-N-debian.8-x64.zip (a DraneNixClient/ folder holding the published program), into
# stubs/.run/static, which the stand-in serves at /amrbeta/client/. The runtime is the one the driver picks from the runtime.txt
# (debian) that stubs/client.sh writes.
# Usage: bash stubs/zip.sh N     (N: the version the zip is for, e.g. the one the stand-in serves or is about to serve)
# A build knows its own version only from the default of WowSettings.SimVersion (settings.json is shared by the driver and every
# versionN/ folder), so for an N other than that default the zip holds a build of a copy of the source with the default set to N.
set -euo pipefail
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
SRC="$(cd "$HERE/.." && pwd)"
RUN="$HERE/.run"
VERSION="${1:?usage: $0 N}"
RUNTIME=debian.8-x64
SETTING='int SimVersion { get; set; } = '
BUILT_IN="$(grep -oP "\Q$SETTING\E\K[0-9]+" "$SRC/CyvaRa.Wow/WowSettings.cs")"

publish() {
  dotnet publish "$1/fenvelin/fenvelin.csproj" -c Release -o "$2" > "$RUN/publish.log" 2>&1 \
    || { tail -n 30 "$RUN/publish.log" >&2; exit 1; }
}

mkdir -p "$RUN/static"
publish "$SRC" "$RUN/publish"
OUT="$RUN/publish"
if [ "$VERSION" != "$BUILT_IN" ]; then
  COPY="$RUN/build-$VERSION"
  rm -rf "$COPY" && mkdir -p "$COPY"
  (cd "$SRC" && tar -c --exclude=bin --exclude=obj Directory.Build.props fenvelin CyvaRa CyvaRa.*) | tar -x -C "$COPY"
  sed -i "s/$SETTING$BUILT_IN;/$SETTING$VERSION;/" "$COPY/CyvaRa.Wow/WowSettings.cs"
  OUT="$RUN/publish-$VERSION"
  rm -rf "$OUT"
  publish "$COPY" "$OUT"
fi
STAGE="$RUN/zip-$VERSION"
rm -rf "$STAGE" && mkdir -p "$STAGE"
cp -r "$OUT" "$STAGE/DraneNixClient"
ZIP="$RUN/static/DraneNixClient-$VERSION-$RUNTIME.zip"
rm -f "$ZIP"
(cd "$STAGE" && zip -qr "$ZIP" DraneNixClient)
rm -rf "$STAGE"
echo "client zip for version $VERSION: $ZIP" >&2
