#!/usr/bin/env bash
# Stops what start.sh started (the meter stand-in and its socat pty pair) by their pid files,
# and removes the serial link if it is still there.
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="$HERE/obj/run"
METER_SERIAL_LINK="${METER_SERIAL_LINK:-/dev/ttyUSB0}"

stop() {
    local file="$RUN/$1.pid" what="$2" pid
    [ -f "$file" ] || return 0
    pid="$(cat "$file")"
    # Only a process that is still the one started (its command line names it) is stopped.
    if [ -n "$pid" ] && cat "/proc/$pid/cmdline" 2>/dev/null | tr '\0' ' ' | grep -q "$what"; then
        kill "$pid" 2>/dev/null
        for _ in $(seq 50); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 0.1
        done
        kill -9 "$pid" 2>/dev/null
    fi
    rm -f "$file"
}

stop meter MeterStub.exe
if [ -f "$RUN/socat.pid" ]; then
    stop socat socat
    # socat removes its links when it ends; a link left behind by a killed socat points at a pty.
    for link in "$RUN/meter-pty" "$METER_SERIAL_LINK"; do
        if [ -L "$link" ] && [[ "$(readlink "$link")" == /dev/pts/* ]]; then
            rm -f "$link"
        fi
    done
fi
exit 0
