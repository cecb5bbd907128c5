#!/usr/bin/env bash
# Starts the shop's MariaDB on 127.0.0.1 with a data folder of its own, unless it already answers.
# Usage: scripts/mariadb.sh [port] [data folder]   (defaults: 3307, .run/mariadb in the checkout)
set -euo pipefail
port=${1:-3307}
data=${2:-"$(cd "$(dirname "$0")/.." && pwd)/.run/mariadb"}
if mariadb-admin -h127.0.0.1 -P"$port" -uroot ping >/dev/null 2>&1; then exit 0; fi
if [ ! -d "$data/mysql" ]; then
  mkdir -p "$data"
  mariadb-install-db --user="$(id -un)" --datadir="$data" --auth-root-authentication-method=normal >"$data.install.log" 2>&1
fi
nohup mariadbd --user="$(id -un)" --datadir="$data" --socket="$data/sock" --port="$port" --bind-address=127.0.0.1 \
  >"$data.log" 2>&1 &
for _ in $(seq 1 60); do
  mariadb-admin -h127.0.0.1 -P"$port" -uroot ping >/dev/null 2>&1 && exit 0
  sleep 1
done
echo "MariaDB did not start on port $port; see $data.log" >&2
exit 1
