#!/usr/bin/env bash
# Builds the program and runs every test: MariaDB on 127.0.0.1 and, without a display, Xvfb for the forms
# (xvfb-run starts the tests once its server answers).
set -euo pipefail
cd "$(dirname "$0")/.."
export BILLINGAPP_TEST_DB_PORT=${BILLINGAPP_TEST_DB_PORT:-3307}
bash scripts/mariadb.sh "$BILLINGAPP_TEST_DB_PORT"
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a -s "-screen 0 1366x768x24")
"${xvfb[@]}" dotnet test tests/BillingApp.Tests
