#!/bin/sh
# Builds, then runs the app or its tests inside a private network namespace: the app broadcasts and
# multicasts, so it and the stand-in servers never touch the machine's own network.
#   ./run.sh [--companion DIR] [--discovery LIST] [--cloud DIR] [player options]
#       starts the stand-in servers on the folders given and the app (see README)
#   ./run.sh test
#       builds and runs the tests
set -e
cd "$(dirname "$0")"
if [ "$(id -u)" = 0 ]; then namespace="unshare -n"; else namespace="unshare -rn"; fi
network='ip link set lo up && ip route add broadcast 255.255.255.255 dev lo && ip route add 239.0.0.0/8 dev lo'

if [ "$1" = test ]; then
  dotnet build tests --nologo -v q
  exec $namespace sh -c "$network && dotnet test tests --no-build --nologo"
fi

# The server folders are taken out; the other arguments stay, in order, for the player.
servers=""
n=$#
while [ $n -gt 0 ]; do
  case "$1" in
    --companion|--cloud) servers="$servers $1 $(realpath "$2")"; shift 2; n=$((n - 2)) ;;
    --discovery) servers="$servers $1 $2"; shift 2; n=$((n - 2)) ;;
    *) set -- "$@" "$1"; shift; n=$((n - 1)) ;;
  esac
done
dotnet build player --nologo -v q -clp:NoSummary >&2
dotnet build stubs/Servers --nologo -v q -clp:NoSummary >&2
exec $namespace sh -c "$network"' || exit 1
  if [ -n "$0" ]; then
    log=$(mktemp)
    dotnet stubs/Servers/bin/Debug/net10.0/StandInServers.dll $0 > "$log" &
    trap "kill $! 2>/dev/null" EXIT
    want=$(echo "$0" | grep -o -- "--c" | wc -l)
    for i in $(seq 50); do [ "$(wc -l < "$log")" -ge "$want" ] && break; sleep 0.1; done
    cat "$log" >&2
  fi
  dotnet player/bin/Debug/net10.0/Player.dll "$@"' "$servers" "$@"
