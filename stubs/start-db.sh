#!/usr/bin/env bash
# Stand-in for the Oracle server: starts Debian's MariaDB on 127.0.0.1 at a free port, with a
# fresh data folder, creates database SAJET, loads sql/schema.sql, stubs/procedures.sql and
# stubs/sample.sql, and prints the export line of ORACLE_CONNECTION_STRING for it:
#   eval "$(bash stubs/start-db.sh)"
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
DATA="$(mktemp -d /tmp/sajet-db.XXXXXX)"
PORT="$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
PASSWORD="sajet$RANDOM$RANDOM"
SOCKET="$DATA/mysqld.sock"

mariadb-install-db --user=root --datadir="$DATA/data" --lower-case-table-names=1 \
  --auth-root-authentication-method=socket >"$DATA/install.log" 2>&1
nohup mariadbd --no-defaults --user=root --datadir="$DATA/data" --socket="$SOCKET" \
  --bind-address=127.0.0.1 --port="$PORT" --lower-case-table-names=1 \
  --pid-file="$DATA/mysqld.pid" --log-error="$DATA/error.log" >/dev/null 2>&1 &

for _ in $(seq 1 60); do
  mariadb-admin --socket="$SOCKET" -uroot ping >/dev/null 2>&1 && break
  sleep 0.5
done
mariadb-admin --socket="$SOCKET" -uroot ping >/dev/null

db() { mariadb --socket="$SOCKET" -uroot "$@"; }
db <<SQL
CREATE DATABASE SAJET CHARACTER SET utf8mb4 COLLATE utf8mb4_bin;
CREATE USER 'sajet'@'127.0.0.1' IDENTIFIED BY '$PASSWORD';
CREATE USER 'sajet'@'localhost' IDENTIFIED BY '$PASSWORD';
GRANT ALL ON SAJET.* TO 'sajet'@'127.0.0.1';
GRANT ALL ON SAJET.* TO 'sajet'@'localhost';
SQL
{ echo "SET sql_mode=ORACLE;"; cat "$ROOT/sql/schema.sql"; } | db SAJET
db SAJET <"$ROOT/stubs/procedures.sql"
{ echo "SET @STATION_NAME='$(hostname)';"; cat "$ROOT/stubs/sample.sql"; } | db SAJET

echo "started the stand-in database in $DATA on port $PORT" >&2
echo "export ORACLE_CONNECTION_STRING='User Id=sajet;Password=$PASSWORD;Data Source=127.0.0.1:$PORT/SAJET'"
