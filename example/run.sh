#!/usr/bin/env bash
# Starts the feed stand-in with an accepted key and the example pointed at it, then feeds the
# stand-in example/readings.txt, a reading every 0.2 s once the example has joined its group.
# Usage: bash example/run.sh [Dex|Gex|Convexity] [DTE_0|DTE_1]   (after the build command)
set -eu
cd "$(dirname "$0")/.."
port=${FEED_PORT:-5180}
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
mkfifo "$dir/input"

dotnet stubs/OrderflowFeed/bin/Debug/net10.0/OrderflowFeed.dll "$port" demo-key < "$dir/input" > "$dir/feed.log" &
exec 3> "$dir/input"
CALVORIA_NEGOTIATE_URL="http://127.0.0.1:$port/v2/negotiate" \
    mono example/bin/Debug/net48/Example.exe demo-key ES_SPX "${1:-Dex}" "${2:-DTE_0}" &
example=$!

for i in $(seq 100); do grep -q joined "$dir/feed.log" && break; sleep 0.1; done
while read -r line; do echo "$line" >&3; sleep 0.2; done < example/readings.txt
wait "$example"
exec 3>&-
wait

value=${1:-Dex}
case "${value,,}" in dex) field=2 ;; gex) field=3 ;; *) field=4 ;; esac
[ "${2:-DTE_0}" = DTE_0 ] || field=$((field + 3))
awk -v f="$field" '$1 == "ES_SPX" { sum += $f } END { print "sum of that reading for ES_SPX in example/readings.txt: " sum }' example/readings.txt
