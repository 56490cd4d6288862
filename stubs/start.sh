#!/usr/bin/env bash
# Starts IonoWatch here: builds it, then runs it with Mono on a virtual display
# (DISPLAY if set, else Xvfb :99, 1600x1000), with the data stand-in. Arguments go to the program, e.g. /map or /lang:en.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/build.sh
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1600x1000x24 -nolisten tcp >/dev/null 2>&1 & sleep 1; }
fi
# the data stand-in (stubs/DataServer) answers for the internet sources, unless one already runs on 8580;
# UtcClockMap.ini gets DataServer=127.0.0.1:8580 when it has no DataServer key (other keys stay)
if ! (exec 3<>/dev/tcp/127.0.0.1/8580) 2>/dev/null; then
  mono bin/stubs/DataServer.exe stubs/DataServer/data 8580 >bin/stubs/DataServer.log 2>&1 &
  ds=$!; trap 'kill $ds 2>/dev/null' EXIT
  echo "data stand-in started (pid $ds, log bin/stubs/DataServer.log)"
  sleep 1
fi
ini=bin/UtcClockMap.ini
if ! grep -qs '^DataServer=' "$ini"; then
  [ -s "$ini" ] && [ -n "$(tail -c1 "$ini")" ] && echo >> "$ini"
  echo "DataServer=127.0.0.1:8580" >> "$ini"
fi
mono bin/IonoWatch.exe "$@"
