#!/bin/sh
# Starts the private database instances the back end, the installer and the tests use:
#   PostgreSQL 15 (with postgres_fdw from postgresql-contrib) on 127.0.0.1:54329
#   MariaDB (lower_case_table_names=1)                         on 127.0.0.1:33069
# Data lives in a temporary folder (PELRIMEX_DB_DIR, default /tmp/pelrimex-db). Running it again
# starts what is stopped and leaves running instances alone. The connection settings are printed
# and written to $PELRIMEX_DB_DIR/env (sh syntax) for tests and the README to source.
#
# Usage: scripts/start-databases.sh [all|postgres|mariadb]      (stop: scripts/stop-databases.sh)
set -eu

WHICH="${1:-all}"
DB_DIR="${PELRIMEX_DB_DIR:-/tmp/pelrimex-db}"
PG_PORT="${PELRIMEX_PG_PORT:-54329}"
PG_USER=postgres
PG_PASSWORD="${PELRIMEX_PG_PASSWORD:-PgAdmin#Local1}"
MY_PORT="${PELRIMEX_MY_PORT:-33069}"
MY_USER=root
MY_PASSWORD="${PELRIMEX_MY_PASSWORD:-MyAdmin#Local1}"
PG_BIN="${PELRIMEX_PG_BIN:-/usr/lib/postgresql/15/bin}"

install_packages() {
    missing=""
    [ -x "$PG_BIN/initdb" ] || missing="$missing postgresql postgresql-contrib"
    [ -f /usr/lib/postgresql/15/lib/postgres_fdw.so ] || missing="$missing postgresql-contrib"
    command -v mariadb-install-db >/dev/null 2>&1 || missing="$missing mariadb-server"
    if [ -n "$missing" ]; then
        apt-get update
        apt-get install -y $missing
    fi
}

# Servers refuse to run as root: when root, the packages' own system users run them.
as_user() {
    user="$1"; shift
    if [ "$(id -u)" = "0" ]; then runuser -u "$user" -- "$@"; else "$@"; fi
}

start_postgres() {
    pg_data="$DB_DIR/pg/data"
    pg_sock="$DB_DIR/pg/run"
    mkdir -p "$DB_DIR/pg"
    if [ "$(id -u)" = "0" ]; then chown postgres "$DB_DIR/pg"; fi
    if [ ! -f "$pg_data/PG_VERSION" ]; then
        pwfile="$DB_DIR/pg/pwfile"
        printf '%s\n' "$PG_PASSWORD" > "$pwfile"
        if [ "$(id -u)" = "0" ]; then chown postgres "$pwfile"; fi
        # Password (scram) on TCP: postgres_fdw lets a non-superuser connect only with one.
        as_user postgres "$PG_BIN/initdb" -D "$pg_data" -U "$PG_USER" --pwfile="$pwfile" \
            --auth-local=trust --auth-host=scram-sha-256 -E UTF8 --locale=C.UTF-8 >/dev/null
        rm -f "$pwfile"
    fi
    as_user postgres mkdir -p "$pg_sock"
    if as_user postgres "$PG_BIN/pg_ctl" -D "$pg_data" status >/dev/null 2>&1; then
        echo "PostgreSQL already running on 127.0.0.1:$PG_PORT"
    else
        as_user postgres "$PG_BIN/pg_ctl" -D "$pg_data" -l "$DB_DIR/pg/server.log" -w \
            -o "-p $PG_PORT -c listen_addresses=127.0.0.1 -k $pg_sock" start >/dev/null 3>&- 4>&- 5>&- 6>&- 7>&- 8>&- 9>&-
        echo "PostgreSQL started on 127.0.0.1:$PG_PORT"
    fi
}

start_mariadb() {
    my_dir="$DB_DIR/mariadb"
    my_cnf="$my_dir/my.cnf"
    mkdir -p "$my_dir/run"
    if [ "$(id -u)" = "0" ]; then chown -R mysql "$my_dir"; fi
    if [ ! -f "$my_cnf" ]; then
        cat > "$my_cnf" <<EOF
[mysqld]
datadir=$my_dir/data
socket=$my_dir/run/mysqld.sock
pid-file=$my_dir/run/mysqld.pid
log-error=$my_dir/server.log
port=$MY_PORT
bind-address=127.0.0.1
skip-name-resolve
lower_case_table_names=1
character-set-server=utf8mb4
collation-server=utf8mb4_general_ci
[client]
socket=$my_dir/run/mysqld.sock
EOF
    fi
    first_start=no
    if [ ! -d "$my_dir/data/mysql" ]; then
        # lower_case_table_names must be set before the data folder is made: it comes from my.cnf.
        as_user mysql mariadb-install-db --defaults-file="$my_cnf" --auth-root-authentication-method=normal \
            --skip-test-db >/dev/null
        first_start=yes
    fi
    # ping answers 0 whenever the server is up, even when the login is refused.
    if mariadb-admin --defaults-file="$my_cnf" ping >/dev/null 2>&1; then
        echo "MariaDB already running on 127.0.0.1:$MY_PORT"
    else
        if [ "$(id -u)" = "0" ]; then
            # The server keeps no descriptor of its caller open (a caller's flock lock would stay held).
            nohup mariadbd --defaults-file="$my_cnf" --user=mysql >/dev/null 2>&1 3>&- 4>&- 5>&- 6>&- 7>&- 8>&- 9>&- &
        else
            nohup mariadbd --defaults-file="$my_cnf" >/dev/null 2>&1 3>&- 4>&- 5>&- 6>&- 7>&- 8>&- 9>&- &
        fi
        i=0
        until [ -S "$my_dir/run/mysqld.sock" ] && mariadb-admin --defaults-file="$my_cnf" ping >/dev/null 2>&1; do
            i=$((i + 1))
            if [ "$i" -gt 60 ]; then echo "MariaDB did not start; see $my_dir/server.log" >&2; exit 1; fi
            sleep 1
        done
        echo "MariaDB started on 127.0.0.1:$MY_PORT"
    fi
    if [ "$first_start" = yes ]; then
        # The admin the installer uses connects over TCP from 127.0.0.1 with a password and
        # creates databases, users and grants.
        mariadb --defaults-file="$my_cnf" -u "$MY_USER" <<EOF
ALTER USER 'root'@'localhost' IDENTIFIED BY '$MY_PASSWORD';
CREATE USER IF NOT EXISTS 'root'@'127.0.0.1';
ALTER USER 'root'@'127.0.0.1' IDENTIFIED BY '$MY_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION;
FLUSH PRIVILEGES;
EOF
    fi
}

install_packages
mkdir -p "$DB_DIR"
chmod 755 "$DB_DIR"
case "$WHICH" in
    all) start_postgres; start_mariadb ;;
    postgres|postgresql) start_postgres ;;
    mariadb|mysql) start_mariadb ;;
    *) echo "usage: $0 [all|postgres|mariadb]" >&2; exit 2 ;;
esac

cat > "$DB_DIR/env" <<EOF
PELRIMEX_DB_DIR='$DB_DIR'
PELRIMEX_PG_HOST=127.0.0.1
PELRIMEX_PG_PORT=$PG_PORT
PELRIMEX_PG_USER=$PG_USER
PELRIMEX_PG_PASSWORD='$PG_PASSWORD'
PELRIMEX_MY_HOST=127.0.0.1
PELRIMEX_MY_PORT=$MY_PORT
PELRIMEX_MY_USER=$MY_USER
PELRIMEX_MY_PASSWORD='$MY_PASSWORD'
EOF
echo "Connection settings (also in $DB_DIR/env):"
cat "$DB_DIR/env"
