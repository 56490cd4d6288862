#!/usr/bin/env bash
# Starts IonoWatch here: builds it, then runs it with Mono on a virtual display
# (DISPLAY if set, else Xvfb :99, 1600x1000). Arguments go to the program, e.g. /map or /lang:en.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/build.sh
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1600x1000x24 -nolisten tcp >/dev/null 2>&1 & sleep 1; }
fi
exec mono bin/IonoWatch.exe "$@"
