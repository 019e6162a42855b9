#!/usr/bin/env bash
# Runs the launcher against the stand-in site (stubs/site/site.py) on this machine.
#
#   bash stubs/start.sh [launcher args...]
#
# Everything lands in one scratch folder: $OBDERA_SCRATCH, or ./scratch/run-<timestamp>.
# Give OBDERA_SCRATCH an existing folder to carry on where a run left off (the site's
# data, the install and the launcher's settings are kept). OBDERA_DEV_SCRIPT, when set,
# reaches the launcher as it is.
set -euo pipefail
cd "$(dirname "$0")/.."

# Without a display the whole run goes under xvfb-run, so that the display outlives a launcher
# that restarts into its update.
if [ -z "${DISPLAY:-}" ]; then
    if ! command -v xvfb-run >/dev/null; then
        sudo=""
        [ "$(id -u)" -eq 0 ] || sudo=sudo
        $sudo apt-get update && $sudo apt-get install -y xvfb
    fi
    exec xvfb-run -a bash stubs/start.sh "$@"
fi

dll=ObdeRaLauncher/bin/Release/net10.0/ObdeRaLauncher.dll
changed() {
    find ObdeRaLauncher ObdeRaLauncherCore Directory.Build.props \
        \( -name bin -o -name obj \) -prune -o -newer "$dll" -type f -print -quit
}
if [ ! -f "$dll" ] || [ -n "$(changed)" ]; then
    dotnet build ObdeRaLauncher/ObdeRaLauncher.csproj -c Release
fi

scratch="${OBDERA_SCRATCH:-scratch/run-$(date +%Y%m%d-%H%M%S)}"
mkdir -p "$scratch"
scratch="$(cd "$scratch" && pwd)"
if [ ! -d "$scratch/site-data" ]; then
    cp -a stubs/site/sample "$scratch/site-data"
fi
echo "Scratch folder: $scratch"

python3 stubs/site/site.py "$scratch/site-data" --port 0 >"$scratch/site.out" 2>"$scratch/site.log" &
site=$!
trap 'kill "$site" 2>/dev/null || true' EXIT
for _ in $(seq 100); do
    [ -s "$scratch/site.out" ] && break
    if ! kill -0 "$site" 2>/dev/null; then
        echo "The site did not start; see $scratch/site.log" >&2
        exit 1
    fi
    sleep 0.1
done
read -r first <"$scratch/site.out"
origin="$(python3 -c 'import json, sys; print(json.loads(sys.argv[1])["origin"])' "$first")"
pubkey="$(python3 -c 'import json, sys; print(json.loads(sys.argv[1])["pubkey"])' "$first")"
echo "Site: $origin (requests logged to $scratch/site.log)"

# A published launcher in the scratch folder (stubs/launcher-release.sh) runs as its own program.
launcher=(dotnet "$dll")
[ -x "$scratch/launcher/ObdeRaLauncher" ] && launcher=("$scratch/launcher/ObdeRaLauncher")

status=0
env OBDERA_DEV_PUBKEY="$pubkey" OBDERA_DEV_BROWSER=fetch \
    XDG_DATA_HOME="$scratch/data" XDG_CONFIG_HOME="$scratch/config" \
    "${launcher[@]}" --api "$origin" "$@" || status=$?
# A launcher that restarted into its update carries the same --api: the site stays up until it closes.
while pgrep -f -- "--api $origin( |\$)" >/dev/null; do sleep 1; done

echo "Scratch folder: $scratch"
echo "What the site received: $scratch/site-data/received/"
exit "$status"
