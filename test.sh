#!/usr/bin/env bash
# Builds the agent and its stand-ins, starts the stand-ins, runs the tests under Xvfb and stops
# what it started; exits with the tests' result.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/stand-ins.sh
install_missing
export MIGRATION_API_UPLOADS=$work/uploads
start_stand_ins
xvfb-run -a -s -noreset dotnet test tests/EntraMigrationAgent.Tests --no-build
