#!/usr/bin/env bash
# Stops the update-server stand-in of start.sh: stops its nginx and removes its /etc/hosts lines,
# so the program's network checks fall back.
HERE="$(cd "$(dirname "$0")" && pwd)"
RUN="$HERE/.run"
[ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null
sed -i '/# bribetro-update-standin$/d' /etc/hosts
echo "update-server stand-in stopped"
