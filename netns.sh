#!/usr/bin/env bash
# Runs the given command inside the network namespace "brabevex", which holds only the loopback
# interface with multicast on, so that SSDP discovery (Board.AvailablePorts) never sends multicast
# onto a real network. Creates the namespace when it is missing. Needs root.
set -euo pipefail
if ! ip netns list | grep -qw brabevex; then
    ip netns add brabevex
    ip netns exec brabevex ip link set lo up
    ip netns exec brabevex ip link set lo multicast on
    ip netns exec brabevex ip route add 224.0.0.0/4 dev lo
fi
exec ip netns exec brabevex "$@"
