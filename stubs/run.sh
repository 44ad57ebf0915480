#!/bin/bash
# Starts the MimeBex launcher with its stand-ins: installs what they need (the folder picker takes
# GTK), packs the WireGuard stand-ins, starts the stand-in server, and runs the launcher from a
# copy in stubs/work with stubs/bin first on PATH. Under xvfb-run when DISPLAY is unset. The server stops when the
# launcher has ended, also after a self-update has restarted it.
set -e
stubs="$(cd "$(dirname "$0")" && pwd)"
need=()
command -v wg >/dev/null || need+=(wireguard-tools)
command -v zip >/dev/null || need+=(zip)
command -v curl >/dev/null || need+=(curl)
# The folder picker is GTK's.
ldconfig -p | grep -q libgtk-3.so.0 || need+=(libgtk-3-0)
[ -n "$DISPLAY" ] || command -v xvfb-run >/dev/null || need+=(xvfb xauth)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"
fi
if [ -z "$DISPLAY" ]; then exec xvfb-run -a "$0" "$@"; fi

bash "$stubs/pack-wireguard.sh"
# A large client file, made here rather than kept in git, lets an install be watched and cancelled.
[ -f "$stubs/content/client/data/world.bin" ] || head -c 33554432 /dev/urandom > "$stubs/content/client/data/world.bin"
dotnet build "$stubs/../src/MimeBex.UI/MimeBex.UI.csproj" -v q
dotnet build "$stubs/server/StubServer.csproj" -v q
dotnet run --no-build --project "$stubs/server" -- "$stubs/content" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until curl -sf http://127.0.0.1:5080/client.json >/dev/null; do sleep 1; done

work="$stubs/work"
mkdir -p "$work/launcher"
cp -r "$stubs/../src/MimeBex.UI/bin/Debug/net10.0/." "$work/launcher/"
export PATH="$stubs/bin:$PATH"
cd "$work"
"$work/launcher/MimeBex.UI" "$@" || true
# A self-update hands over to MimeBex.Updater, which starts the launcher again.
sleep 2
while pgrep -f "$work/launcher/MimeBex\.(UI|Updater)" >/dev/null; do sleep 2; done
