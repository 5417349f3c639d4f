#!/usr/bin/env bash
# Sourced by tests/run.sh: installs the database servers the driver tests use when they are missing
# (Debian's mariadb-server, postgresql, redis-server, openssh-server; pip's moto), starts each in a temp
# folder on 127.0.0.1 only, with the user, password and database the tests sign in with, and stops them
# when the run ends.
# The tests find them at these ports:
#   MariaDB 127.0.0.1:33061 (without TLS) and 127.0.0.1:33062 (TLS, a certificate signed by itself),
#   PostgreSQL 127.0.0.1:54321, Redis 127.0.0.1:63791,
#   moto (local DynamoDB, any region/key/secret) 127.0.0.1:50051
#   user melsa, password melsa-pass, database shop (MariaDB and PostgreSQL)
#   OpenSSH 127.0.0.1:2222: root signs in with the keys made in the folder MELSAVEL_SSH_DIR
#   (client_key, client_key_enc with passphrase melsa-key-pass; other_key is refused)
# and the stand-ins of stubs/ (Python; Debian's libmongoc/libbson for the Mongo driver, python3-bson
# for the MongoDB stand-in, installed when missing; Node for ClickHouse, npm's chdb installed when
# missing into a cache kept between runs, so a run without network finds it once a run with it
# installed it):
#   ClickHouse's HTTP interface 127.0.0.1:8124 (not 8123) over one chdb session with its data in the
#   temp folder, for both ClickHouse drivers: user default without password, user melsa with melsa-pass
#   MongoDB stand-in 127.0.0.1:27018 (no sign-in), BigQuery stand-in 127.0.0.1:19050 (REST v2 under
#   /bigquery/v2/, its token endpoint /token takes any service account key);
#   InfluxDB 3 127.0.0.1:18181 (token melsa-token), libSQL/Hrana over HTTP 127.0.0.1:18080 (token
#   melsa-token, one SQLite file), Elasticsearch 127.0.0.1:19200 (user melsa, password melsa-pass)

need=()
command -v mariadbd >/dev/null || need+=(mariadb-server)
command -v openssl >/dev/null || need+=(openssl)
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || need+=(postgresql)
command -v redis-server >/dev/null || need+=(redis-server)
for pkg in libmongoc-1.0-0 libbson-1.0-0 python3-bson; do dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg"); done
if [ ${#need[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y -qq "${need[@]}" >/dev/null 2>&1 || { apt-get update -qq >/dev/null && apt-get install -y -qq "${need[@]}" >/dev/null; }
fi

servers=$(mktemp -d /tmp/melsavel-servers.XXXXXX)
chmod 755 "$servers"
stop_servers() {
  [ -f "$servers/mariadb.pid" ] && kill "$(cat "$servers/mariadb.pid")" 2>/dev/null
  [ -f "$servers/mariadb-tls.pid" ] && kill "$(cat "$servers/mariadb-tls.pid")" 2>/dev/null
  [ -d "$servers/pg" ] && su postgres -s /bin/sh -c "$pgbin/pg_ctl -D '$servers/pg' -m fast stop" >/dev/null 2>&1
  redis-cli -h 127.0.0.1 -p 63791 shutdown nosave >/dev/null 2>&1
  [ -f "$servers/moto.pid" ] && kill "$(cat "$servers/moto.pid")" 2>/dev/null
  [ -f "$servers/ssh/sshd.pid" ] && kill "$(cat "$servers/ssh/sshd.pid")" 2>/dev/null
  for stub in mongo bigquery clickhouse influxdb3 libsql elasticsearch; do [ -f "$servers/$stub.pid" ] && kill "$(cat "$servers/$stub.pid")" 2>/dev/null; done
  sleep 1
  rm -rf "$servers"
}
trap stop_servers EXIT

# MariaDB: start_mariadb NAME PORT [server options] runs one in $servers/NAME, root signing in by socket
start_mariadb() {
  local name=$1 port=$2; shift 2
  mariadb-install-db --user=root --datadir="$servers/$name" --auth-root-authentication-method=socket >/dev/null 2>&1
  mariadbd --user=root --datadir="$servers/$name" --bind-address=127.0.0.1 --port="$port" \
    --socket="$servers/$name.sock" --pid-file="$servers/$name.pid" --skip-log-bin "$@" >"$servers/$name.log" 2>&1 &
  for _ in $(seq 60); do [ -S "$servers/$name.sock" ] && break; sleep 0.5; done
  mariadb --socket="$servers/$name.sock" -uroot -e "CREATE USER 'melsa'@'127.0.0.1' IDENTIFIED BY 'melsa-pass';
    CREATE DATABASE shop; GRANT ALL ON *.* TO 'melsa'@'127.0.0.1' WITH GRANT OPTION;"
}
start_mariadb mariadb 33061 --skip-ssl
# The same with TLS on (the SSL mode tests), its certificate made here and signed by itself
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=melsa-test -keyout "$servers/mariadb-tls.key" -out "$servers/mariadb-tls.crt" 2>/dev/null
start_mariadb mariadb-tls 33062 --ssl-cert="$servers/mariadb-tls.crt" --ssl-key="$servers/mariadb-tls.key"

# PostgreSQL (it does not run as root)
pgbin=$(dirname "$(ls /usr/lib/postgresql/*/bin/postgres | sort -V | tail -1)")
mkdir -m 700 "$servers/pg" && echo melsa-pass >"$servers/pgpass" && chown postgres "$servers/pg" "$servers/pgpass"
su postgres -s /bin/sh -c "$pgbin/initdb -D '$servers/pg' -U melsa --pwfile='$servers/pgpass' --auth=scram-sha-256 >/dev/null \
  && $pgbin/pg_ctl -D '$servers/pg' -l '$servers/pg/server.log' -w -o \"-c listen_addresses=127.0.0.1 -p 54321 -k '$servers/pg'\" start >/dev/null"
PGPASSWORD=melsa-pass psql -h 127.0.0.1 -p 54321 -U melsa -d postgres -qc "CREATE DATABASE shop" >/dev/null

# Redis
redis-server --bind 127.0.0.1 --port 63791 --dir "$servers" --save "" --daemonize yes >/dev/null

# moto's local DynamoDB (pip's moto, the way this machine has it)
command -v moto_server >/dev/null || pip install -q "moto[server]" >/dev/null
moto_server -H 127.0.0.1 -p 50051 >"$servers/moto.log" 2>&1 &
echo $! >"$servers/moto.pid"
for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/50051) 2>/dev/null && break; sleep 0.5; done

# OpenSSH (the SSH tunnel tests): sshd on 127.0.0.1:2222 with its own host key and config in the
# temp folder; root signs in with a key listed in the temp folder's authorized_keys (no password
# sign-in). Keys made here, each a pair in $servers/ssh: client_key (no passphrase),
# client_key_enc (passphrase melsa-key-pass) are authorized; other_key is not. The tests find the
# folder through MELSAVEL_SSH_DIR.
command -v /usr/sbin/sshd >/dev/null || { export DEBIAN_FRONTEND=noninteractive; apt-get install -y -qq openssh-server >/dev/null 2>&1 || { apt-get update -qq >/dev/null && apt-get install -y -qq openssh-server >/dev/null; }; }
mkdir -p /run/sshd "$servers/ssh" && chmod 700 "$servers/ssh"
ssh-keygen -q -t ed25519 -N "" -f "$servers/ssh/host_key"
ssh-keygen -q -t ed25519 -N "" -f "$servers/ssh/client_key"
ssh-keygen -q -t ed25519 -N melsa-key-pass -f "$servers/ssh/client_key_enc"
ssh-keygen -q -t ed25519 -N "" -f "$servers/ssh/other_key"
cat "$servers/ssh/client_key.pub" "$servers/ssh/client_key_enc.pub" >"$servers/ssh/authorized_keys"
cat >"$servers/ssh/sshd_config" <<CONF
ListenAddress 127.0.0.1:2222
HostKey $servers/ssh/host_key
PidFile $servers/ssh/sshd.pid
AuthorizedKeysFile $servers/ssh/authorized_keys
StrictModes no
PermitRootLogin prohibit-password
PubkeyAuthentication yes
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
AllowTcpForwarding local
CONF
/usr/sbin/sshd -f "$servers/ssh/sshd_config" -E "$servers/ssh/sshd.log"
export MELSAVEL_SSH_DIR="$servers/ssh"

# The stand-ins of stubs/ for servers no registry here serves (each file's top says what it stands
# in for), run by Debian's python3 (it has python3-bson), and ClickHouse's by Node over npm's chdb.
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")/../stubs" && pwd)"
chdb="${XDG_CACHE_HOME:-$HOME/.cache}/melsavel/chdb-3.4.0"
[ -d "$chdb/node_modules/chdb" ] || npm install --loglevel=error --prefix "$chdb" --no-save --no-package-lock chdb@3.4.0 >/dev/null
mkdir "$servers/clickhouse"
NODE_PATH="$chdb/node_modules" node "$stubs/ClickHouseServer/server.js" 8124 "$servers/clickhouse" >"$servers/clickhouse.log" 2>&1 & echo $! >"$servers/clickhouse.pid"
/usr/bin/python3 "$stubs/MongoServer/server.py" 27018 >"$servers/mongo.log" 2>&1 & echo $! >"$servers/mongo.pid"
/usr/bin/python3 "$stubs/BigQueryServer/server.py" 19050 >"$servers/bigquery.log" 2>&1 & echo $! >"$servers/bigquery.pid"
/usr/bin/python3 "$stubs/InfluxDB3Server/server.py" 18181 melsa-token >"$servers/influxdb3.log" 2>&1 & echo $! >"$servers/influxdb3.pid"
/usr/bin/python3 "$stubs/LibSQLServer/server.py" 18080 "$servers/libsql.db" melsa-token >"$servers/libsql.log" 2>&1 & echo $! >"$servers/libsql.pid"
/usr/bin/python3 "$stubs/ElasticsearchServer/server.py" 19200 melsa melsa-pass >"$servers/elasticsearch.log" 2>&1 & echo $! >"$servers/elasticsearch.pid"
for port in 27018 19050 8124 18181 18080 19200; do
  for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.25; done
done
