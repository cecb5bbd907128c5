#!/usr/bin/env bash
# Starts the program on this machine: MariaDB on 127.0.0.1 with the shop database, Xvfb when there is no display,
# then the built BillingApp.exe under Mono. Extra arguments go to the program (e.g. --set-system-role=client).
set -euo pipefail
cd "$(dirname "$0")/.."
port=${BILLINGAPP_DB_PORT:-3307}
bash scripts/mariadb.sh "$port"
if ! mariadb -h127.0.0.1 -P"$port" -uroot -e "USE shop" 2>/dev/null; then
  mariadb -h127.0.0.1 -P"$port" -uroot -e "CREATE DATABASE shop CHARACTER SET utf8mb4"
  for script in MariaDbSchema MariaDbUpgrades MariaDbDefaultSettings MariaDbSeed; do
    mariadb -h127.0.0.1 -P"$port" -uroot --init-command="SET SESSION sql_mode='PIPES_AS_CONCAT,NO_ENGINE_SUBSTITUTION'" shop < "src/Database/MariaDb/Scripts/$script.sql"
  done
fi
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a -s "-screen 0 1366x768x24")
dotnet build BillingApp.csproj -v:q -nologo
exec "${xvfb[@]}" mono bin/Debug/net48/BillingApp.exe "$@"
