#!/usr/bin/env bash
# Stand-in for the web service, for local runs and tests: stops the web stand-in and Azurite started by stubs/start.sh (by their pid files only).
set -uo pipefail
RUN="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/.run"
for name in webstandin azurite; do
  pidfile="$RUN/$name.pid"
  [ -f "$pidfile" ] || continue
  pid="$(cat "$pidfile")"
  if kill -0 "$pid" 2>/dev/null; then
    kill "$pid"
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
    echo "stopped $name ($pid)" >&2
  fi
  rm -f "$pidfile"
done
