#!/usr/bin/env bash
# From a clean checkout: installs what is needed, builds, starts the meter stand-in and runs the
# example window under Mono (under Xvfb when there is no display). The stand-in stops when the
# window closes.
set -eu
cd "$(dirname "$0")/.."
bash scripts/install.sh
dotnet build examples/ReadMeter/ReadMeter.csproj -nologo -v q
meter_env=$(bash stubs/MeterStub/start.sh)
trap "bash '$PWD/stubs/MeterStub/stop.sh'" EXIT
eval "$meter_env"
cd examples/ReadMeter/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then mono ReadMeter.exe; else xvfb-run -a mono ReadMeter.exe; fi
