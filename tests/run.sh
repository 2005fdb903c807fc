#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, with the box stand-in's serial line on a
# socat pty pair (LD_PRELOAD lets Mono's SerialPort set DTR/RTS on a pty).
set -eu
cd "$(dirname "$0")/.."
dotnet build IQTool.sln -c Release -nologo -v q
work=$(mktemp -d)
gcc -shared -fPIC -o "$work/libptyioctl.so" stubs/ptyioctl.c -ldl
socat pty,raw,echo=0,link="$work/box" pty,raw,echo=0,link="$work/tool" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null; rm -rf "$work"' EXIT
for i in $(seq 50); do [ -e "$work/box" ] && [ -e "$work/tool" ] && break; sleep 0.1; done
mkdir "$work/home"
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
HOME="$work/home" IQTOOL_PTY_BOX="$work/box" IQTOOL_PTY_TOOL="$work/tool" LD_PRELOAD="$work/libptyioctl.so" \
  mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/IQTool.Tests/bin/Release/net48/IQTool.Tests.dll -parallel none -noappdomain "$@"
