#!/usr/bin/env bash
# Builds the app and the tests, then runs every test. Run as root: the RD and USB Hosts that the
# tests start announce on the LAN, so they run only inside the network namespace made here
# (10.213.0.2), joined to this machine by a veth pair (10.213.0.1). Both are removed at the end.
set -euo pipefail
cd "$(dirname "$0")/.."
NS=selnevo-test

cleanup() {
  ip netns pids "$NS" 2>/dev/null | xargs -r kill 2>/dev/null || true
  ip netns del "$NS" 2>/dev/null || true
  ip link del snv0 2>/dev/null || true
  rm -rf "${TMPDIR:?}"
}
export TMPDIR=$(mktemp -d)
trap cleanup EXIT
ip netns del "$NS" 2>/dev/null || true
ip link del snv0 2>/dev/null || true

ip netns add "$NS"
ip link add snv0 type veth peer name snv1
ip link set snv1 netns "$NS"
ip addr add 10.213.0.1/24 dev snv0
ip link set snv0 up
ip netns exec "$NS" ip addr add 10.213.0.2/24 dev snv1
ip netns exec "$NS" ip link set snv1 up
ip netns exec "$NS" ip link set lo up

dotnet build src/SelneVo.csproj
dotnet test tests/SelneVo.Tests.csproj
