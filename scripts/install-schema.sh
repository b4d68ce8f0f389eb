#!/bin/sh
# Creates EQQuery and PELRIMEXDemo on the private instances of scripts/start-databases.sh from the
# installer's own script folders (001_ValraRia/src/InstallPackage), taking the installer's steps in
# its order: databases, the PELRIMEXLogin role/user and its grants, the PELRIMEXDemo scripts, the
# EQQuery scripts, the postgres_fdw link, the installed build level and the client-data step.
# The installer's headless mode does the same; this is the start to use without it.
#
# Usage: scripts/install-schema.sh [all|postgres|mariadb]
# Settings: PELRIMEX_LOGIN_PASSWORD (PELRIMEXLogin's password), PELRIMEX_VERSION (build level),
#           PELRIMEX_SAVED_OBJECTS (saved-objects folder), plus those of start-databases.sh.
set -eu

WHICH="${1:-all}"
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
PKG="$ROOT/001_ValraRia/src/InstallPackage"
DB_DIR="${PELRIMEX_DB_DIR:-/tmp/pelrimex-db}"
[ -f "$DB_DIR/env" ] || "$ROOT/scripts/start-databases.sh" "$WHICH" >/dev/null
. "$DB_DIR/env"
LOGIN_PASSWORD="${PELRIMEX_LOGIN_PASSWORD:-Login#Local1}"
VERSION="${PELRIMEX_VERSION:-1-0-0}"
SAVED_OBJECTS="${PELRIMEX_SAVED_OBJECTS:-$DB_DIR/PELRIMEX/PELRIMEX_Control/SavedSQLObjects}"
mkdir -p "$SAVED_OBJECTS"
chmod -R a+rwX "$DB_DIR/PELRIMEX" 2>/dev/null || true

install_postgres() {
    pg() { # pg <database> <user> <password> [psql args...]
        db="$1"; user="$2"; pass="$3"; shift 3
        PGPASSWORD="$pass" psql -X -q -v ON_ERROR_STOP=1 -h "$PELRIMEX_PG_HOST" -p "$PELRIMEX_PG_PORT" -U "$user" -d "$db" "$@"
    }
    admin() { db="$1"; shift; pg "$db" "$PELRIMEX_PG_USER" "$PELRIMEX_PG_PASSWORD" "$@"; }
    login() { pg EQQuery PELRIMEXLogin "$LOGIN_PASSWORD" "$@"; }
    new="$PKG/4_PostgreSQL/2_NewInstallation"

    # Drop what an earlier run left (ValraRiaPostgreSQL.CreateNewDatabase), then create both.
    admin postgres <<'EOF'
SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname IN ('EQQuery', 'PELRIMEXDemo') AND pid <> pg_backend_pid();
DROP DATABASE IF EXISTS "PELRIMEXDemo";
DROP DATABASE IF EXISTS "EQQuery";
EOF
    if [ "$(admin postgres -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'PELRIMEXLogin'")" = "1" ]; then
        admin postgres -c 'ALTER DATABASE postgres OWNER TO postgres' -c 'DROP OWNED BY "PELRIMEXLogin"' -c 'DROP ROLE "PELRIMEXLogin"'
    fi
    admin postgres -c 'CREATE DATABASE "PELRIMEXDemo"' -c 'CREATE DATABASE "EQQuery"'

    # PostgreSQLDataAccess.CreateUser and GrantUserToDatabase.
    admin postgres -v pw="$LOGIN_PASSWORD" <<'EOF'
CREATE ROLE "PELRIMEXLogin" WITH LOGIN PASSWORD :'pw';
GRANT ALL PRIVILEGES ON DATABASE "PELRIMEXDemo" TO "PELRIMEXLogin";
EOF
    admin PELRIMEXDemo <<'EOF'
GRANT SELECT ON ALL TABLES IN SCHEMA "public" TO "PELRIMEXLogin";
GRANT SELECT ON ALL TABLES IN SCHEMA information_schema TO "PELRIMEXLogin";
EOF
    admin EQQuery <<'EOF'
ALTER DATABASE postgres OWNER TO "PELRIMEXLogin";
GRANT USAGE, CREATE ON SCHEMA "public" TO "PELRIMEXLogin";
GRANT ALL ON ALL TABLES IN SCHEMA "public" TO "PELRIMEXLogin";
CREATE EXTENSION IF NOT EXISTS postgres_fdw;
GRANT ALL ON DATABASE "EQQuery" TO "PELRIMEXLogin";
GRANT USAGE ON FOREIGN DATA WRAPPER postgres_fdw TO "PELRIMEXLogin";
EOF

    # The script folders: PELRIMEXDemo as the administrator, EQQuery as PELRIMEXLogin.
    for f in "$new"/1_PELRIMEXDemo/*.sql; do admin PELRIMEXDemo -f "$f" >/dev/null; done
    for f in "$new"/2_EQQuery/*.sql; do login -f "$f" >/dev/null; done
    login -v pw="$PELRIMEX_PG_PASSWORD" -v host="$PELRIMEX_PG_HOST" -v port="$PELRIMEX_PG_PORT" >/dev/null <<'EOF'
SELECT public."fQQ_SetupFDWConnection"('PELRIMEXLogin', :'pw', 'PELRIMEXDemo', :'host', :'port', 'public');
EOF

    # Build level, client data and the saved-objects setting (as the installer: administrator on EQQuery).
    admin EQQuery -v ver="$VERSION" -v srv="$PELRIMEX_PG_HOST:$PELRIMEX_PG_PORT" -v path="$SAVED_OBJECTS" <<'EOF'
UPDATE public."tQQControl" SET "InstalledBuildLevel" = :'ver' WHERE "IsDefault" = true;
CALL public."pQQSetUpClientData"(servername => :'srv', schemaname => 'public', databasename => 'PELRIMEXDemo', savedsqlobjectspath => :'path');
INSERT INTO public."tQQAppSettings" ("SettingKey", "SettingValue") VALUES ('Control:SavedSQLObjectsFolderPath', :'path')
ON CONFLICT ("SettingKey") DO UPDATE SET "SettingValue" = EXCLUDED."SettingValue";
EOF
    echo "PostgreSQL: EQQuery and PELRIMEXDemo created (PELRIMEXLogin password: $LOGIN_PASSWORD)"
}

install_mariadb() {
    my() { mariadb -h "$PELRIMEX_MY_HOST" -P "$PELRIMEX_MY_PORT" -u "$PELRIMEX_MY_USER" -p"$PELRIMEX_MY_PASSWORD" "$@"; }
    new="$PKG/3_MySQL/2_NewInstallation"

    for f in "$new"/1_PELRIMEXDemo/*.sql "$new"/2_EQQuery/*.sql; do my < "$f"; done

    # MySQLDataAccess.CreateUser, UpdateVersion and SetUpClientData.
    my <<EOF
DROP USER IF EXISTS 'PELRIMEXLogin'@'%';
CREATE USER IF NOT EXISTS 'PELRIMEXLogin'@'%' IDENTIFIED BY '$LOGIN_PASSWORD';
GRANT ALL PRIVILEGES ON EQQuery.* TO 'PELRIMEXLogin'@'%';
GRANT select,insert,update,delete ON PELRIMEXDemo.* TO 'PELRIMEXLogin'@'%';
FLUSH PRIVILEGES;
UPDATE EQQuery.tqqcontrol SET InstalledBuildLevel='$VERSION' WHERE IsDefault=true;
CALL eqquery.pQQSetUpClientData('$PELRIMEX_MY_HOST:$PELRIMEX_MY_PORT', '$SAVED_OBJECTS', 'PELRIMEXDemo');
EOF
    echo "MariaDB: EQQuery and PELRIMEXDemo created (PELRIMEXLogin password: $LOGIN_PASSWORD)"
}

case "$WHICH" in
    all) install_postgres; install_mariadb ;;
    postgres|postgresql) install_postgres ;;
    mariadb|mysql) install_mariadb ;;
    *) echo "usage: $0 [all|postgres|mariadb]" >&2; exit 2 ;;
esac
