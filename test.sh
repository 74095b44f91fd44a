#!/bin/sh
# Builds MeetGuard, the stand-ins in stubs/ and the tests, then runs the tests under Mono on the
# current X display. Needs a display with two screens for the blackout (see README).
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/user32/libuser32.so stubs/user32/user32.c -lX11 -lXi -lXRes -lXss
dotnet build tests -v q -nologo
export MONO_WINFORMS_XIM_STYLE=disabled ProgramFiles="$PWD/stubs/browser" LD_LIBRARY_PATH="$PWD/stubs/user32" XDG_DATA_HOME="$(mktemp -d)"
mono tests/bin/Debug/net48/runner/xunit.console.exe tests/bin/Debug/net48/MeetGuard.Tests.dll "$@"
