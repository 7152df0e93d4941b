#!/usr/bin/env bash
# Builds and runs every test against the R2 stand-in, with the job store and the DPAPI
# stand-in's key in a fresh temporary folder.
set -u
cd "$(dirname "$0")/.."

eval "$(stubs/r2-local.sh)" || exit 1
export XDG_CONFIG_HOME
XDG_CONFIG_HOME=$(mktemp -d)

dotnet test TalleRia.slnx
status=$?

kill "$R2_LOCAL_PID"
exit $status
