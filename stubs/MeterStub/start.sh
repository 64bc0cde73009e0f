#!/usr/bin/env bash
# Starts the Modbus meter stand-in (stubs/MeterStub, see Program.cs) in the background:
# builds the pty shim (ptyshim.so, gcc) and the stand-in (dotnet build), makes a socat pty pair
# whose far end is linked as METER_SERIAL_LINK, runs the stand-in under mono on the near end,
# and waits until the serial link, TCP and UDP are ready. stop.sh stops it.
# Settings (environment, with defaults): METER_SERIAL_LINK=/dev/ttyUSB0, METER_TCP_PORT=1502,
# METER_UDP_PORT=1503, METER_ADDRESS=1; all on 127.0.0.1.
# Prints on stdout the environment a caller needs (eval "$(bash start.sh)" takes it in); programs
# that open the serial link under Mono need LD_PRELOAD set to the shim.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="$HERE/obj/run"
export METER_SERIAL_LINK="${METER_SERIAL_LINK:-/dev/ttyUSB0}"
export METER_TCP_PORT="${METER_TCP_PORT:-1502}"
export METER_UDP_PORT="${METER_UDP_PORT:-1503}"
export METER_ADDRESS="${METER_ADDRESS:-1}"

fail() {
    echo "start.sh: $*" >&2
    for f in "$RUN/build.log" "$RUN/socat.log" "$RUN/meter.log"; do
        [ -s "$f" ] && { echo "--- $f" >&2; tail -n 30 "$f" >&2; }
    done
    bash "$HERE/stop.sh" >&2 || true
    exit 1
}

# Leftovers of an earlier run go first.
bash "$HERE/stop.sh" >/dev/null 2>&1 || true
mkdir -p "$RUN"

gcc -shared -fPIC -o "$HERE/ptyshim.so" "$HERE/ptyshim.c" -ldl >"$RUN/build.log" 2>&1 || fail "gcc failed"
dotnet build "$HERE/MeterStub.csproj" -nologo -v q -c Debug >>"$RUN/build.log" 2>&1 || fail "dotnet build failed"
EXE="$HERE/bin/Debug/net48/MeterStub.exe"
[ -f "$EXE" ] || fail "no $EXE"

rm -f "$RUN/meter-pty"
socat -d -d "pty,raw,echo=0,link=$RUN/meter-pty" "pty,raw,echo=0,link=$METER_SERIAL_LINK" \
    </dev/null >"$RUN/socat.log" 2>&1 &
echo $! >"$RUN/socat.pid"
for _ in $(seq 100); do
    [ -e "$RUN/meter-pty" ] && [ -e "$METER_SERIAL_LINK" ] && break
    kill -0 "$(cat "$RUN/socat.pid")" 2>/dev/null || fail "socat exited"
    sleep 0.1
done
[ -e "$RUN/meter-pty" ] && [ -e "$METER_SERIAL_LINK" ] || fail "no pty pair"

LD_PRELOAD="$HERE/ptyshim.so" mono "$EXE" "$RUN/meter-pty" </dev/null >"$RUN/meter.log" 2>&1 &
echo $! >"$RUN/meter.pid"
for _ in $(seq 300); do
    grep -q '^READY' "$RUN/meter.log" 2>/dev/null && break
    kill -0 "$(cat "$RUN/meter.pid")" 2>/dev/null || fail "the stand-in exited"
    sleep 0.1
done
grep -q '^READY' "$RUN/meter.log" || fail "the stand-in did not get ready"
(exec 3<>"/dev/tcp/127.0.0.1/$METER_TCP_PORT") 2>/dev/null || fail "TCP port $METER_TCP_PORT not open"

echo "meter stand-in: $(grep '^READY' "$RUN/meter.log") link=$METER_SERIAL_LINK" >&2
echo "export LD_PRELOAD=$HERE/ptyshim.so"
echo "export MONO_IOMAP=all"
echo "export METER_SERIAL_LINK=$METER_SERIAL_LINK"
echo "export METER_TCP_PORT=$METER_TCP_PORT"
echo "export METER_UDP_PORT=$METER_UDP_PORT"
echo "export METER_ADDRESS=$METER_ADDRESS"
