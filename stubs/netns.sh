#!/bin/bash
# Runs a command in a private network together with the device stand-in (stubs/DeviceStandIn,
# a stand-in for the gateways, not a device). Two network namespaces joined by a veth pair:
# the program's side holds 10.77.0.1/24 and lo, the devices' side every address listed in
# stubs/devices.txt. Broadcasts to 255.255.255.255 reach the devices' side and go nowhere else.
#
# Usage, as root, after dotnet build:  bash stubs/netns.sh CMD ARGS...
# CMD runs in the program's namespace with this environment (DISPLAY, XAUTHORITY, HOME, ...);
# the exit code is CMD's. The stand-in's output goes to $STANDIN_LOG
# (default /tmp/zenrotix-standin.log). The namespaces are removed when CMD ends, fails or is
# interrupted, and leftovers of an interrupted earlier run are removed first.
set -u

HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
# NETNS_TAG (a few letters) lets several runs go side by side in namespaces of their own.
TAG=${NETNS_TAG:-}
NS_PROG=zenrotix-prog$TAG
NS_DEV=zenrotix-devices$TAG
VETH_PROG=zrtx-prog$TAG
VETH_DEV=zrtx-dev$TAG
PROG_ADDR=10.77.0.1/24
DEVICES=${STANDIN_DEVICES:-$HERE/devices.txt}
export STANDIN_LOG=${STANDIN_LOG:-/tmp/zenrotix-standin$TAG.log}

if [ $# -eq 0 ]; then
    echo "usage: bash $0 CMD ARGS..." >&2
    exit 2
fi
if [ "$(id -u)" != 0 ]; then
    echo "$0: must run as root (network namespaces)" >&2
    exit 2
fi
EXE=${STANDIN_EXE:-$(ls -t "$HERE"/DeviceStandIn/bin/*/net48/DeviceStandIn.exe 2>/dev/null | head -n 1)}
if [ ! -f "$EXE" ]; then
    echo "$0: DeviceStandIn.exe not found, run dotnet build first" >&2
    exit 2
fi

# One run at a time: a second run waits instead of tearing down the first one's namespaces.
exec 9>/tmp/zenrotix-netns$TAG.lock
flock 9

STANDIN_PID=
CMD_PID=

# Ends what still runs inside the namespaces (only processes of these namespaces), then
# removes them; the veth pair goes with them.
remove_namespaces() {
    local ns pids
    for ns in "$NS_PROG" "$NS_DEV"; do
        if ip netns list | grep -qw "^$ns"; then
            pids=$(ip netns pids "$ns")
            if [ -n "$pids" ]; then
                kill $pids 2>/dev/null
                sleep 0.5
                kill -9 $(ip netns pids "$ns") 2>/dev/null
            fi
            ip netns delete "$ns"
        fi
    done
}

cleanup() {
    trap - EXIT INT TERM HUP
    [ -n "$CMD_PID" ] && kill "$CMD_PID" 2>/dev/null
    [ -n "$STANDIN_PID" ] && kill "$STANDIN_PID" 2>/dev/null
    wait 2>/dev/null
    remove_namespaces
}
trap cleanup EXIT
trap 'exit 130' INT
trap 'exit 143' TERM
trap 'exit 129' HUP

remove_namespaces

set -e
ip netns add "$NS_PROG"
ip netns add "$NS_DEV"
# Both ends are created right inside the namespaces, never on the machine's own network.
ip link add "$VETH_PROG" netns "$NS_PROG" type veth peer name "$VETH_DEV" netns "$NS_DEV"
for ns in "$NS_PROG" "$NS_DEV"; do
    ip netns exec "$ns" sysctl -qw net.ipv4.ip_forward=0
    ip -n "$ns" link set lo up
done
ip -n "$NS_PROG" addr add "$PROG_ADDR" dev "$VETH_PROG"
ip -n "$NS_PROG" link set "$VETH_PROG" up
# Everything the program sends beyond 10.77.0.0/24 (the limited broadcast from a socket bound to
# 0.0.0.0, and the device reporting an address in 10.78.0.0/24) goes over the veth; the devices'
# side forwards nothing, so no packet leaves the two namespaces.
ip -n "$NS_PROG" route add default dev "$VETH_PROG"
for addr in $(awk -F';' '!/^[[:space:]]*(#|$)/ { gsub(/[[:space:]]/, "", $3); gsub(/[[:space:]]/, "", $4); print $3 "/" $4 }' "$DEVICES"); do
    ip -n "$NS_DEV" addr add "$addr" dev "$VETH_DEV"
done
ip -n "$NS_DEV" link set "$VETH_DEV" up
set +e

: > "$STANDIN_LOG"
ip netns exec "$NS_DEV" mono "$EXE" "$DEVICES" >> "$STANDIN_LOG" 2>&1 9>&- &
STANDIN_PID=$!
for i in $(seq 1 300); do
    grep -q '^READY' "$STANDIN_LOG" && break
    if ! kill -0 "$STANDIN_PID" 2>/dev/null; then
        echo "$0: the device stand-in did not start, see $STANDIN_LOG" >&2
        exit 2
    fi
    sleep 0.1
done
if ! grep -q '^READY' "$STANDIN_LOG"; then
    echo "$0: the device stand-in did not get ready, see $STANDIN_LOG" >&2
    exit 2
fi

# CMD runs in the background (stdin passed on) so that a signal to this script ends it too.
ip netns exec "$NS_PROG" "$@" <&0 9>&- &
CMD_PID=$!
wait "$CMD_PID"
rc=$?
CMD_PID=
exit $rc
