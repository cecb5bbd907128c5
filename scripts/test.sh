#!/usr/bin/env bash
# Builds the program and runs every test: MariaDB on 127.0.0.1 and, without a display, Xvfb for the forms.
set -euo pipefail
cd "$(dirname "$0")/.."
export BILLINGAPP_TEST_DB_PORT=${BILLINGAPP_TEST_DB_PORT:-3307}
bash scripts/mariadb.sh "$BILLINGAPP_TEST_DB_PORT"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:97
  pgrep -f "Xvfb $DISPLAY" >/dev/null || { nohup Xvfb "$DISPLAY" -screen 0 1366x768x24 >/dev/null 2>&1 & sleep 1; }
fi
dotnet test tests/BillingApp.Tests
