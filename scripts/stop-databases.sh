#!/bin/sh
# Stops the private instances that scripts/start-databases.sh started. With --clean the data
# folder (PELRIMEX_DB_DIR, default /tmp/pelrimex-db) is removed too, so the next start is fresh.
#
# Usage: scripts/stop-databases.sh [--clean]
set -u

DB_DIR="${PELRIMEX_DB_DIR:-/tmp/pelrimex-db}"
PG_BIN="${PELRIMEX_PG_BIN:-/usr/lib/postgresql/15/bin}"

as_user() {
    user="$1"; shift
    if [ "$(id -u)" = "0" ]; then runuser -u "$user" -- "$@"; else "$@"; fi
}

if [ -f "$DB_DIR/pg/data/postmaster.pid" ]; then
    as_user postgres "$PG_BIN/pg_ctl" -D "$DB_DIR/pg/data" -m fast -w stop >/dev/null && echo "PostgreSQL stopped"
fi

pid_file="$DB_DIR/mariadb/run/mysqld.pid"
if [ -f "$pid_file" ]; then
    pid="$(cat "$pid_file")"
    kill "$pid" 2>/dev/null
    i=0
    while kill -0 "$pid" 2>/dev/null && [ "$i" -lt 60 ]; do sleep 1; i=$((i + 1)); done
    echo "MariaDB stopped"
fi

if [ "${1:-}" = "--clean" ]; then
    rm -rf "$DB_DIR"
    echo "Removed $DB_DIR"
fi
