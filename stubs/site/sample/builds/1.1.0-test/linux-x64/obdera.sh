#!/usr/bin/env bash
# A stand-in for the game, Heavenbound: The ObdeRa, for trying the launcher. It is not
# the game: it writes a Player.log where the real game would (named after the company
# and product in ObdeRa_Data/app.info), with the [perf] line the launcher reads, stays
# up OBDERA_GAME_SECONDS seconds (default 2) and exits with OBDERA_GAME_EXIT (default 0).
set -u
here="$(cd "$(dirname "$0")" && pwd)"
company="$(sed -n 1p "$here/ObdeRa_Data/app.info" | tr -d '\r')"
product="$(sed -n 2p "$here/ObdeRa_Data/app.info" | tr -d '\r')"
logdir="${XDG_CONFIG_HOME:-$HOME/.config}/unity3d/$company/$product"
mkdir -p "$logdir"
log="$logdir/Player.log"

{
    echo "Stand-in game, build $(cat "$here/ObdeRa_Data/build.txt" 2>/dev/null || echo unknown)"
    echo "Args: $*"
    if [ -n "${OBDERA_TICKET:-}" ]; then echo "Ticket: set"; else echo "Ticket: not set"; fi
    echo "Origin: ${OBDERA_ORIGIN:-not set}"
} > "$log"

sleep "${OBDERA_GAME_SECONDS:-2}"

{
    echo "[perf] avg=61.4 low1=42.0"
    echo "Quitting with exit code ${OBDERA_GAME_EXIT:-0}"
} >> "$log"
exit "${OBDERA_GAME_EXIT:-0}"
