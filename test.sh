#!/usr/bin/env bash
# Builds everything and runs the tests under mono, with the stand-ins of stubs/ plugged in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Telvovo.slnx -nologo -v:q
[ -f stubs/env.sh ] && source stubs/env.sh
export MONO_IOMAP=all
# Mono takes its default text encoding from the locale: UTF-8, whatever the machine's locale is.
export LC_ALL=C.UTF-8
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/Telvovo.Tests/bin/Debug/net48/Telvovo.Tests.dll -noshadow | tee /tmp/telvovo-tests.log
awk '/Total:/ { gsub(",", ""); t=$3; e=$5; f=$7; s=$9; print (t-e-f-s) " passed, " (f+e) " failed, " s " skipped" }' /tmp/telvovo-tests.log
