#!/usr/bin/env bash
# Builds the agent and its stand-ins, starts the stand-ins and opens the agent's window; closing
# the window stops the stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/stand-ins.sh
install_missing
if [ -z "${DISPLAY:-}" ]; then
  echo "No display: run it as xvfb-run -a -s -noreset ./start.sh" >&2
  exit 1
fi
start_stand_ins
mono src/bin/Debug/net48/EntraMigrationAgent.exe
