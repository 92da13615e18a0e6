#!/usr/bin/env bash
# Builds and runs the tests, with the stand-ins (Azurite and the web stand-in, see stubs/) started for them and stopped after.
set -euo pipefail
cd "$(dirname "$0")/.."
eval "$(bash stubs/start.sh)"
trap 'bash stubs/stop.sh' EXIT
dotnet test garmetra.sln "$@"
