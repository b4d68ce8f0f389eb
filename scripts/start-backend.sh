#!/bin/sh
# Starts the back end (002_WelveRio) on this machine, the way the installer deploys it:
#   1. the chosen database (scripts/start-databases.sh) with EQQuery and PELRIMEXDemo created from
#      the install scripts (scripts/install-schema.sh) when EQQuery is not there yet, or anew with
#      PELRIMEX_NEW_SCHEMA=1,
#   2. the connection string and SystemDatabaseServerType written into 002_WelveRio/Web.config,
#   3. the site folder 002_WelveRio (Global.asax, Web.config, bin/) served by fastcgi-mono-server4 on
#      127.0.0.1:$PELRIMEX_FCGI_PORT behind an nginx on 127.0.0.1:$PELRIMEX_HTTP_PORT.
# It returns once GET /api/v1/Database/GetDatabases answers. Logs and pids are in $PELRIMEX_RUN_DIR.
#
# Usage: scripts/start-backend.sh [postgres|mariadb]     scripts/start-backend.sh stop
#        scripts/start-backend.sh site <folder>   serves a site the installer deployed, with the Web.config it wrote
#                                                 (steps 1 and 2 are the installer's then)
set -eu

ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SITE="$ROOT/002_WelveRio"
RUN_DIR="${PELRIMEX_RUN_DIR:-/tmp/pelrimex-backend}"
FCGI_PORT="${PELRIMEX_FCGI_PORT:-9001}"
HTTP_PORT="${PELRIMEX_HTTP_PORT:-8081}"
DB_DIR="${PELRIMEX_DB_DIR:-/tmp/pelrimex-db}"
LOGIN_PASSWORD="${PELRIMEX_LOGIN_PASSWORD:-Login#Local1}"

# Ends the process of a pid file and waits until it is gone (so its port is free again).
stop_pid() {
    [ -f "$1" ] || return 0
    pid="$(cat "$1")"
    kill "$pid" 2>/dev/null || true
    i=0
    while kill -0 "$pid" 2>/dev/null && [ "$i" -lt 40 ]; do sleep 0.25; i=$((i + 1)); done
    kill -9 "$pid" 2>/dev/null || true
    rm -f "$1"
}

stop() {
    stop_pid "$RUN_DIR/nginx.pid"
    stop_pid "$RUN_DIR/fastcgi.pid"
    echo "Back end stopped"
}

WHICH="${1:-postgres}"
case "$WHICH" in
    stop) stop; exit 0 ;;
    postgres|postgresql) WHICH=postgres; DBSYSTEM=PostgreSQL ;;
    mariadb|mysql) WHICH=mariadb; DBSYSTEM=MySQL ;;
    site) [ -d "${2:-}" ] || { echo "usage: $0 site <installed site folder>" >&2; exit 2; }; SITE="$(cd "$2" && pwd)"; DBSYSTEM="installed site" ;;
    *) echo "usage: $0 [postgres|mariadb|stop|site <folder>]" >&2; exit 2 ;;
esac

missing=""
command -v fastcgi-mono-server4 >/dev/null 2>&1 || missing="$missing mono-fastcgi-server4"
command -v nginx >/dev/null 2>&1 || missing="$missing nginx-light"
if [ -n "$missing" ]; then apt-get update && apt-get install -y $missing; fi

if [ "$WHICH" != site ]; then
# 1. Database and schema.
"$ROOT/scripts/start-databases.sh" "$WHICH" >/dev/null
. "$DB_DIR/env"
if [ "$WHICH" = postgres ]; then
    installed="$(PGPASSWORD="$PELRIMEX_PG_PASSWORD" psql -X -tA -h "$PELRIMEX_PG_HOST" -p "$PELRIMEX_PG_PORT" -U "$PELRIMEX_PG_USER" -d postgres \
        -c "SELECT 1 FROM pg_database WHERE datname = 'EQQuery'")"
else
    installed="$(mariadb -N -h "$PELRIMEX_MY_HOST" -P "$PELRIMEX_MY_PORT" -u "$PELRIMEX_MY_USER" -p"$PELRIMEX_MY_PASSWORD" \
        -e "SELECT 1 FROM information_schema.schemata WHERE schema_name = 'eqquery'")"
fi
if [ "$installed" != "1" ] || [ "${PELRIMEX_NEW_SCHEMA:-0}" = "1" ]; then
    PELRIMEX_LOGIN_PASSWORD="$LOGIN_PASSWORD" "$ROOT/scripts/install-schema.sh" "$WHICH"
fi

# 2. Web.config: the values the installer writes when it deploys.
[ -f "$SITE/bin/WelveRio.dll" ] || dotnet build "$SITE/WelveRio.csproj" -nologo -v q
sed_escape() { printf '%s' "$1" | sed -e 's/[&|\\]/\\&/g'; }
pg_cs="Host=$PELRIMEX_PG_HOST;Port=$PELRIMEX_PG_PORT;Database=EQQuery;Username=PELRIMEXLogin;Password=$LOGIN_PASSWORD"
my_cs="server=$PELRIMEX_MY_HOST;port=$PELRIMEX_MY_PORT;database=eqquery;user id=PELRIMEXLogin;password=$LOGIN_PASSWORD;persistsecurityinfo=True;Convert Zero Datetime=True;ProcedureCacheSize=0"
sed -i \
    -e "s|\(<add key=\"SystemDatabaseServerType\" value=\"\)[^\"]*\"|\1$DBSYSTEM\"|" \
    -e "s|\(<add name=\"PostgreSQLEQQueryEntities\" connectionString=\"\)[^\"]*\"|\1$(sed_escape "$pg_cs")\"|" \
    -e "s|\(<add name=\"MySQLEQQueryEntities\" connectionString=\"\)[^\"]*\"|\1$(sed_escape "$my_cs")\"|" \
    "$SITE/Web.config"
fi

# 3. fastcgi-mono-server4 behind nginx.
stop >/dev/null
mkdir -p "$RUN_DIR/nginx-temp"
cat > "$RUN_DIR/nginx.conf" <<EOF
worker_processes 1;
pid $RUN_DIR/nginx.pid;
error_log $RUN_DIR/nginx-error.log;
events { worker_connections 256; }
http {
    access_log $RUN_DIR/nginx-access.log;
    client_body_temp_path $RUN_DIR/nginx-temp/body;
    fastcgi_temp_path $RUN_DIR/nginx-temp/fastcgi;
    proxy_temp_path $RUN_DIR/nginx-temp/proxy;
    uwsgi_temp_path $RUN_DIR/nginx-temp/uwsgi;
    scgi_temp_path $RUN_DIR/nginx-temp/scgi;
    server {
        listen 127.0.0.1:$HTTP_PORT;
        root $SITE;
        location / {
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
EOF
MONO_IOMAP=all nohup fastcgi-mono-server4 "/applications=/:$SITE" "/socket=tcp:127.0.0.1:$FCGI_PORT" \
    > "$RUN_DIR/backend.log" 2>&1 &
echo $! > "$RUN_DIR/fastcgi.pid"
nginx -c "$RUN_DIR/nginx.conf"

url="http://127.0.0.1:$HTTP_PORT/api/v1/Database/GetDatabases"
i=0
until code="$(curl -s -o /dev/null -w '%{http_code}' "$url")" && [ "$code" != "000" ] && [ "$code" != "502" ] && [ "$code" != "504" ]; do
    i=$((i + 1))
    if [ "$i" -gt 180 ]; then echo "The back end did not answer; see $RUN_DIR/backend.log" >&2; exit 1; fi
    sleep 1
done
echo "Back end ($DBSYSTEM) on http://127.0.0.1:$HTTP_PORT (GetDatabases answered $code); logs in $RUN_DIR"
