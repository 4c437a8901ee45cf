#!/bin/bash
# ENVIRONMENT WRAPPER FOR THE STAND-INS (not part of the program, and no real unit or real BlueZ):
# runs a command (the program, or the tests) against stubs/lab_unit.py, a stand-in lab unit served
# on a pseudo-terminal linked as /dev/ttyUSB0 and, through a BlueZ stand-in on a private D-Bus bus,
# as Bluetooth LE device PHYS-0001.
#
# Usage (as root):  stubs/run-env.sh [UNIT ...] [--] [COMMAND [ARG ...]]
#   UNIT     LAB[:USB_PATH[:BLE_NAME]] with LAB one of PHYS CHEM BIO ECO (default: PHYS, which is
#            PHYS:/dev/ttyUSB0:PHYS-0001); unit n (from 0) defaults to /dev/ttyUSB<n>; "none"
#            leaves a side out. All units live in one lab_unit.py process.
#   COMMAND  default: dotnet run --project TallaVia/TallaVia.csproj
# Examples:  stubs/run-env.sh                      # the program against a PHYS unit
#            stubs/run-env.sh CHEM                 # ... against a CHEM unit
#            stubs/run-env.sh PHYS CHEM -- dotnet test
#
# What it does: re-executes itself in a private mount namespace (unshare -m) and mounts a tmpfs
# over /sys/class there, so .NET's SerialPort.GetPortNames falls back to scanning /dev/tty* and
# lists the pty link; starts a private dbus-daemon (stubs/dbus-bus.conf) and exports
# DBUS_SYSTEM_BUS_ADDRESS; starts Xvfb when DISPLAY is unset; starts lab_unit.py; runs COMMAND;
# stops everything it started when COMMAND ends. Missing Debian packages are installed first.
#
# Seen by COMMAND: DBUS_SYSTEM_BUS_ADDRESS, DISPLAY, LAB_UNIT_PID (the lab_unit.py process),
# LAB_STUB_DIR (this folder), LAB_STUB_RUN (a temporary folder removed at the end).
# Unplugging the USB units: kill -USR1 "$LAB_UNIT_PID" (they stop answering and their /dev link
# goes); kill -USR2 "$LAB_UNIT_PID" plugs them back. The unit's log goes to stderr, or to the
# file named by LAB_STUB_LOG; LAB_UNIT_ARGS adds lab_unit.py options (e.g. "-v --records 8").

set -u
STUB_DIR=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
REPO_DIR=$(dirname "$STUB_DIR")
PY=/usr/bin/python3

if [ "$(id -u)" -ne 0 ]; then
    echo "run-env.sh: run as root (it needs unshare -m, mount and links in /dev)" >&2
    exit 1
fi

if [ -z "${LAB_STUB_NS:-}" ]; then
    # Debian packages this needs: dbus (dbus-daemon), python3-dbus, python3-gi, util-linux
    # (unshare), xvfb (only without a display).
    need=()
    command -v dbus-daemon >/dev/null || need+=(dbus)
    command -v unshare >/dev/null || need+=(util-linux)
    "$PY" -c 'import dbus' 2>/dev/null || need+=(python3-dbus)
    "$PY" -c 'from gi.repository import GLib' 2>/dev/null || need+=(python3-gi)
    [ -n "${DISPLAY:-}" ] || command -v Xvfb >/dev/null || need+=(xvfb)
    command -v xdg-open >/dev/null || need+=(xdg-utils)   # the About page opens its link with it
    if [ ${#need[@]} -gt 0 ]; then
        echo "run-env.sh: installing ${need[*]}" >&2
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" \
            || { echo "run-env.sh: could not install ${need[*]}" >&2; exit 1; }
    fi
    export LAB_STUB_NS=1
    exec unshare -m --propagation private /bin/bash "$0" "$@"
fi
unset LAB_STUB_NS

units=()
shopt -s nocasematch
while [ $# -gt 0 ]; do
    case "$1" in
        --) shift; break ;;
        PHYS|CHEM|BIO|ECO|PHYS:*|CHEM:*|BIO:*|ECO:*) units+=("$1"); shift ;;
        *) break ;;
    esac
done
shopt -u nocasematch
[ ${#units[@]} -gt 0 ] || units=(PHYS)
[ $# -gt 0 ] || set -- dotnet run --project "$REPO_DIR/TallaVia/TallaVia.csproj"

RUN=$(mktemp -d /tmp/lab-stub.XXXXXX)
pids=()
cmd_pid=
cleanup() {   # the command (its whole process group), the unit, then the bus and the display
    local pid
    if [ -n "$cmd_pid" ]; then
        kill -TERM -- "-$cmd_pid" 2>/dev/null
        wait "$cmd_pid" 2>/dev/null
    fi
    for pid in "${pids[@]}"; do
        kill "$pid" 2>/dev/null
        wait "$pid" 2>/dev/null
    done
    rm -rf "$RUN"
}
trap cleanup EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

wait_for() {   # wait_for TEST_ARGS... : up to 10 s
    local i
    for i in $(seq 100); do
        test "$@" && return 0
        sleep 0.1
    done
    return 1
}

# 1. serial ports: hide /sys/class/tty in this namespace only
mount -t tmpfs -o size=64k,mode=755 lab-stub-sysclass /sys/class \
    || { echo "run-env.sh: cannot mount a tmpfs over /sys/class" >&2; exit 1; }

# 2. the private bus that stands for the system bus
dbus-daemon --config-file="$STUB_DIR/dbus-bus.conf" --address="unix:path=$RUN/system_bus_socket" \
    --nofork --nopidfile 2>"$RUN/dbus.log" &
pids+=($!)
wait_for -S "$RUN/system_bus_socket" || { echo "run-env.sh: dbus-daemon did not start" >&2; cat "$RUN/dbus.log" >&2; exit 1; }
export DBUS_SYSTEM_BUS_ADDRESS="unix:path=$RUN/system_bus_socket"

# 3. a display
if [ -z "${DISPLAY:-}" ]; then
    Xvfb -displayfd 3 -screen 0 1280x800x24 -nolisten tcp 3>"$RUN/display" 2>"$RUN/xvfb.log" &
    pids+=($!)
    wait_for -s "$RUN/display" || { echo "run-env.sh: Xvfb did not start" >&2; cat "$RUN/xvfb.log" >&2; exit 1; }
    export DISPLAY=":$(head -n1 "$RUN/display")"
fi

# 4. the unit(s)
if [ -n "${LAB_STUB_LOG:-}" ]; then exec 4>>"$LAB_STUB_LOG"; else exec 4>&2; fi
# shellcheck disable=SC2086  # LAB_UNIT_ARGS: extra lab_unit.py options, e.g. "-v --records 8"
"$PY" "$STUB_DIR/lab_unit.py" "${units[@]}" ${LAB_UNIT_ARGS:-} --ready-file "$RUN/ready" 2>&4 &
LAB_UNIT_PID=$!
pids=("$LAB_UNIT_PID" "${pids[@]}")
for i in $(seq 100); do
    [ -s "$RUN/ready" ] && break
    kill -0 "$LAB_UNIT_PID" 2>/dev/null || break
    sleep 0.1
done
[ -s "$RUN/ready" ] || { echo "run-env.sh: lab_unit.py did not start" >&2; exit 1; }
export LAB_UNIT_PID LAB_STUB_DIR="$STUB_DIR" LAB_STUB_RUN="$RUN"

# 5. the command, in its own process group in the background, so that a signal to this script
#    (Ctrl-C, TERM) ends it with all its children, and then the rest
exec 5<&0
setsid "$@" <&5 4>&- 5<&- &
cmd_pid=$!
wait "$cmd_pid"
status=$?
cmd_pid=
exit "$status"
