#!/usr/bin/env bash
# Starts the launcher against the release server stand-in (stubs/ReleaseServer) on this machine.
#
#   bash stubs/start.sh [release folder]           build, publish, serve, and open the launcher
#   bash stubs/start.sh publish [release folder]   publish again, for a stand-in already serving
#
# Without a release folder a small sample client is made in stubs/work/release. Settings:
#   LANTENO_HOST      the download host name, mapped to this machine in /etc/hosts (cdn.lanteno.test)
#   LAUNCHER_VERSION  the version of the launcher published with the release (1.0.0); the player's
#                     copy in stubs/work/player stays the one first built, so a higher version is
#                     offered to it as a launcher update
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
host=${LANTENO_HOST:-cdn.lanteno.test}
work=$repo/stubs/work
player=$work/player/LanteNoLauncher.exe
state=$work/state
site=$work/site
sudo=""
[ "$(id -u)" = 0 ] || sudo=sudo

if [ "${1:-}" = --run-launcher ]; then
  mono "$player"
  # A launcher update restarts the launcher: keep the display while that copy runs.
  while pgrep -f "mono.* $player" >/dev/null; do sleep 1; done
  exit 0
fi
mode=start
if [ "${1:-}" = publish ]; then mode=publish; shift; fi
release=${1:-$work/release}

dotnet build "$repo/stubs/ReleaseServer" -o "$work/server" -v q -nologo
server() { dotnet "$work/server/ReleaseServer.dll" "$@"; }

if [ ! -d "$release" ]; then
  echo "Making a sample client in $release"
  mkdir -p "$release/base/system" "$release/base/maps" "$release/base/textures"
  mcs -nologo -out:"$release/base/system/L2.exe" "$repo/stubs/SampleGame/L2.cs"
  printf '[Engine]\nGameName=LanteNo\nWidth=1024\nHeight=768\n' > "$release/base/system/L2.ini"
  head -c 2000000 /dev/urandom > "$release/base/maps/20_21.unr"
  head -c 500000 /dev/urandom > "$release/base/maps/21_21.unr"
  head -c 1000000 < <(yes 'LanteNo sample texture') > "$release/base/textures/sample.utx"
  printf '{ "keepIfPresent": ["system/L2.ini"], "deleteExtras": ["maps/"], "quarantineUnknown": ["system/*.dll"] }\n' \
    > "$release/rules.json"
fi

key=$(server key "$state")
version=${LAUNCHER_VERSION:-1.0.0}
dotnet build "$repo/LanteNoLauncher" -f net48 -o "$work/launcher-$version" -v q -nologo \
  -p:DownloadHost="$host" -p:ManifestPublicKeyPrimary="$key" -p:Version="$version"
server publish "$release" "$site" "$state" "$host" "$work/launcher-$version/LanteNoLauncher.exe"
[ "$mode" = publish ] && exit 0

# The player's launcher: copied once, after that only the launcher itself replaces it.
[ -f "$player" ] || cp -r "$work/launcher-$version" "$(dirname "$player")"

grep -qE "[[:space:]]$host([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $host" | $sudo tee -a /etc/hosts >/dev/null

dotnet "$work/server/ReleaseServer.dll" serve "$site" "$state" "$host" &
serving=$!
trap 'kill $serving 2>/dev/null || true' EXIT
until (exec 3<>"/dev/tcp/$host/443") 2>/dev/null; do
  kill -0 $serving 2>/dev/null || { echo "The release server stand-in did not start." >&2; exit 1; }
  sleep 0.5
done
trusted=/usr/local/share/ca-certificates/lanteno-release-ca.crt
if ! cmp -s "$state/ca.crt" "$trusted"; then
  $sudo cp "$state/ca.crt" "$trusted"
  $sudo update-ca-certificates >/dev/null
fi

if [ -n "${DISPLAY:-}" ]; then
  bash "$0" --run-launcher
else
  xvfb-run -a bash "$0" --run-launcher
fi
