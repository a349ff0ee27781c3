# shellcheck shell=bash
# Sourced by .ci/run (set -euo pipefail, root, Debian 12). Installs and starts on
# loopback the services the tests use: PostgreSQL 15, MariaDB, Firebird 3, ODBC
# (PostgreSQL DSN) and Azurite blob storage. Safe to run twice: each step is
# skipped when already done, and each service is awaited with a bounded loop.

MEASURE_FB_DB=/var/lib/firebird/3.0/data/measure_test.fdb
MEASURE_AZURITE_DIR=/opt/measure-azurite
MEASURE_AZURITE_PID=/tmp/azurite.pid
MEASURE_AZURITE_STARTED=${MEASURE_AZURITE_STARTED:-}

# _svc_wait WHAT SECONDS CMD...: retry CMD once a second until it succeeds.
_svc_wait() {
  local what=$1 secs=$2 i
  shift 2
  for ((i = 0; i < secs; i++)); do
    if "$@" >/dev/null 2>&1; then return 0; fi
    sleep 1
  done
  echo "services: $what not ready after ${secs}s" >&2
  return 1
}
_svc_port() { timeout 2 bash -c "exec 3<>/dev/tcp/127.0.0.1/$1"; }

# Stop the Azurite process this run started, if any (caller: trap stop_measure_services EXIT).
stop_measure_services() {
  [[ -n ${MEASURE_AZURITE_STARTED:-} ]] || return 0
  kill "$MEASURE_AZURITE_STARTED" 2>/dev/null || true
  rm -f "$MEASURE_AZURITE_PID"
  MEASURE_AZURITE_STARTED=
}

# --- Debian packages (only the missing ones; apt-get update only then) --------
echo "services: checking Debian packages"
echo "firebird3.0-server shared/firebird/sysdba_password/first_install password masterkey" | debconf-set-selections
echo "firebird3.0-server shared/firebird/sysdba_password/new_password password masterkey" | debconf-set-selections
_svc_missing=()
for _p in postgresql-15 mariadb-server mariadb-client firebird3.0-server firebird3.0-utils unixodbc odbc-postgresql; do
  [[ $(dpkg-query -W -f='${Status}' "$_p" 2>/dev/null) == 'install ok installed' ]] || _svc_missing+=("$_p")
done
if ((${#_svc_missing[@]})); then
  echo "services: installing ${_svc_missing[*]}"
  apt-get update -q >/dev/null
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${_svc_missing[@]}" >/tmp/services-apt.log 2>&1 \
    || { tail -n 30 /tmp/services-apt.log >&2; return 1; }
fi

# --- 1. PostgreSQL 15 ----------------------------------------------------------
echo "services: PostgreSQL 15 on 127.0.0.1:5432"
_hba=/etc/postgresql/15/main/pg_hba.conf
if ! grep -Eq '^host\s+all\s+all\s+127\.0\.0\.1/32\s+(md5|scram-sha-256)' "$_hba"; then
  echo "services: adding password login for 127.0.0.1 to pg_hba.conf"
  sed -i '1i host all all 127.0.0.1/32 scram-sha-256' "$_hba"
  pg_ctlcluster 15 main status >/dev/null 2>&1 && pg_ctlcluster 15 main reload
fi
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
_svc_wait postgresql 60 pg_isready -q -h 127.0.0.1 -p 5432
_pg() { runuser -u postgres -- psql -qtAX -v ON_ERROR_STOP=1 -c "$1"; }
[[ $(_pg "select 1 from pg_roles where rolname='measure'") == 1 ]] \
  || { echo "services: creating role measure"; _pg "create role measure login password 'measure'"; }
[[ $(_pg "select 1 from pg_database where datname='measure_test'") == 1 ]] \
  || { echo "services: creating database measure_test"; _pg "create database measure_test owner measure"; }
PGPASSWORD=measure psql -qtAX -h 127.0.0.1 -U measure -d measure_test -c 'select 1' >/dev/null

# --- 2. MariaDB ------------------------------------------------------------------
echo "services: MariaDB on 127.0.0.1:3306"
mysqladmin ping >/dev/null 2>&1 || service mariadb start
_svc_wait mariadb 60 mysqladmin ping
mysql <<'SQL'
CREATE DATABASE IF NOT EXISTS measure_test;
CREATE USER IF NOT EXISTS 'measure'@'localhost' IDENTIFIED VIA mysql_native_password USING PASSWORD('measure');
CREATE USER IF NOT EXISTS 'measure'@'127.0.0.1' IDENTIFIED VIA mysql_native_password USING PASSWORD('measure');
GRANT ALL PRIVILEGES ON measure_test.* TO 'measure'@'localhost';
GRANT ALL PRIVILEGES ON measure_test.* TO 'measure'@'127.0.0.1';
SQL
mysql -h 127.0.0.1 -P 3306 -u measure -pmeasure measure_test -e 'select 1' >/dev/null

# --- 3. Firebird 3 (SYSDBA / masterkey) ----------------------------------------------
echo "services: Firebird 3 on 127.0.0.1:3050"
# _fb_login: the server accepts SYSDBA/masterkey; _fb_ok DB: and opens DB with it.
_fb_login() { fbsvcmgr localhost:service_mgr -user SYSDBA -password masterkey info_server_version; }
_fb_ok() {
  local out
  out=$(echo 'select 1 from rdb$database;' | isql-fb -q -bail -user SYSDBA -password masterkey "localhost:$1" 2>&1) || return 1
  [[ $out =~ [[:space:]]1[[:space:]]*$ ]]
}
pidof fbguard >/dev/null || service firebird3.0 start
_svc_wait firebird 60 _svc_port 3050
if ! _svc_wait "firebird login" 5 _fb_login 2>/dev/null; then
  # The security database does not take masterkey (e.g. the postinst picked a
  # random password): reset it offline through the embedded engine.
  echo "services: resetting Firebird SYSDBA password to masterkey"
  service firebird3.0 stop >/dev/null
  echo "create or alter user SYSDBA password 'masterkey';" \
    | isql-fb -q -bail -user SYSDBA /var/lib/firebird/3.0/system/security3.fdb
  chown -R firebird:firebird /var/lib/firebird/3.0
  sed -i 's/^ *ISC_PASSWORD=.*/ISC_PASSWORD="masterkey"/' /etc/firebird/3.0/SYSDBA.password
  service firebird3.0 start >/dev/null
  _svc_wait firebird 60 _svc_port 3050
  _svc_wait "firebird login" 30 _fb_login
fi
if [[ ! -e $MEASURE_FB_DB ]]; then
  echo "services: creating $MEASURE_FB_DB"
  echo "CREATE DATABASE 'localhost:$MEASURE_FB_DB' user 'SYSDBA' password 'masterkey';" | isql-fb -q -bail
fi
_fb_ok "$MEASURE_FB_DB" || { echo "services: cannot open $MEASURE_FB_DB as SYSDBA" >&2; return 1; }

# --- 4. ODBC DSN measure_pg (PostgreSQL Unicode driver) ---------------------------------
echo "services: ODBC DSN measure_pg"
[[ -e /usr/lib/x86_64-linux-gnu/libodbc.so.2 ]] || { echo "services: libodbc.so.2 missing" >&2; return 1; }
grep -q '^\[PostgreSQL Unicode\]' /etc/odbcinst.ini || { echo "services: ODBC driver 'PostgreSQL Unicode' not registered" >&2; return 1; }
if ! grep -q '^\[measure_pg\]' /etc/odbc.ini 2>/dev/null; then
  cat >>/etc/odbc.ini <<'INI'
[measure_pg]
Description=PostgreSQL measure_test for the tests
Driver=PostgreSQL Unicode
Servername=127.0.0.1
Port=5432
Database=measure_test
Username=measure
Password=measure
INI
fi
echo 'select 1' | isql -v -b measure_pg measure measure >/dev/null

# --- 5. Azurite blob storage --------------------------------------------------------
echo "services: Azurite blob storage on 127.0.0.1:10000"
if [[ ! -x $MEASURE_AZURITE_DIR/node_modules/.bin/azurite-blob ]]; then
  echo "services: installing azurite@3.35.0"
  npm install --prefix "$MEASURE_AZURITE_DIR" --no-audit --no-fund azurite@3.35.0 >/tmp/services-npm.log 2>&1 \
    || { tail -n 30 /tmp/services-npm.log >&2; return 1; }
fi
if ! _svc_port 10000 2>/dev/null; then
  nohup "$MEASURE_AZURITE_DIR/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 \
    --inMemoryPersistence --skipApiVersionCheck --disableTelemetry --loose \
    </dev/null >/tmp/azurite.log 2>&1 &
  MEASURE_AZURITE_STARTED=$!
  echo "$MEASURE_AZURITE_STARTED" >"$MEASURE_AZURITE_PID"
fi
_svc_wait azurite 60 _svc_port 10000
# Azurite's well-known development account (key as in azurite's constants.js).
export AppConfiguration__AzureBlobStorageCN="DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;"

echo "services: all ready"
