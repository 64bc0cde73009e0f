#!/usr/bin/env bash
# From a clean checkout: installs what is needed, builds, starts the meter stand-in, runs the tests
# under Mono and Xvfb, and stops the stand-in.
set -eu
cd "$(dirname "$0")/.."
bash scripts/install.sh
dotnet build MeterBus.slnx -nologo -v q
meter_env=$(bash stubs/MeterStub/start.sh)
trap "bash '$PWD/stubs/MeterStub/stop.sh'" EXIT
eval "$meter_env"
set +e
xvfb-run -a dotnet test tests/MeterBus.Tests.csproj --no-build -nologo 2>&1 | tee /tmp/meterbus-test.log
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -E "(Passed|Failed)! +- Failed: +[0-9]+, Passed: +[0-9]+" /tmp/meterbus-test.log | tail -n 1)
if [ -n "$summary" ]; then
  failed=$(echo "$summary" | sed -E 's/.*Failed: +([0-9]+),.*/\1/')
  passed=$(echo "$summary" | sed -E 's/.*Passed: +([0-9]+),.*/\1/')
  echo "tests: $passed passed, $failed failed"
fi
exit "$rc"
