#!/bin/sh
# Starts MeetGuard on the current X display with the stand-ins from stubs/: the server on
# 127.0.0.1:${MEETGUARD_PORT:-5080} (its other arguments from MEETGUARD_SERVER_ARGS), chromium
# where Windows keeps Chrome, and user32.dll answered by stubs/user32. Arguments go to MeetGuard.
cd "$(dirname "$0")"
mono stubs/server/bin/Debug/net48/Server.exe "${MEETGUARD_PORT:-5080}" $MEETGUARD_SERVER_ARGS &
server=$!
trap 'kill $server' EXIT
MONO_WINFORMS_XIM_STYLE=disabled ProgramFiles="$PWD/stubs/browser" LD_LIBRARY_PATH="$PWD/stubs/user32" mono src/bin/Debug/net48/MeetGuard.exe "$@"
