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
#   ClickHouse (Debian's clickhouse-server 18.16) HTTP 127.0.0.1:8124, native TCP 127.0.0.1:9001
#   (not 8123/9000; no interserver port): user default without password, user melsa with melsa-pass
# and the stand-ins of stubs/ (Python; Debian's libmongoc/libbson for the Mongo driver, python3-bson
# for the MongoDB stand-in, installed when missing):
#   MongoDB stand-in 127.0.0.1:27018 (no sign-in), BigQuery stand-in 127.0.0.1:19050 (REST v2 under
#   /bigquery/v2/, its token endpoint /token takes any service account key), and a front for the
#   HTTP ClickHouse driver 127.0.0.1:8125 that hands its queries to the ClickHouse above;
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
  [ -f "$servers/clickhouse/server.pid" ] && kill "$(cat "$servers/clickhouse/server.pid")" 2>/dev/null
  for stub in mongo bigquery clickhouse-front influxdb3 libsql elasticsearch; do [ -f "$servers/$stub.pid" ] && kill "$(cat "$servers/$stub.pid")" 2>/dev/null; done
  sleep 1
  rm -rf "$servers"
}
trap stop_servers EXIT

# MariaDB
mariadb-install-db --user=root --datadir="$servers/mariadb" --auth-root-authentication-method=socket >/dev/null 2>&1
mariadbd --user=root --datadir="$servers/mariadb" --bind-address=127.0.0.1 --port=33061 \
  --socket="$servers/mariadb.sock" --pid-file="$servers/mariadb.pid" --skip-log-bin --skip-ssl >"$servers/mariadb.log" 2>&1 &
for _ in $(seq 60); do [ -S "$servers/mariadb.sock" ] && break; sleep 0.5; done
mariadb --socket="$servers/mariadb.sock" -uroot -e "CREATE USER 'melsa'@'127.0.0.1' IDENTIFIED BY 'melsa-pass';
  CREATE DATABASE shop; GRANT ALL ON *.* TO 'melsa'@'127.0.0.1' WITH GRANT OPTION;"
# The same with TLS on (the SSL mode tests), its certificate made here and signed by itself
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=melsa-test -keyout "$servers/mariadb-tls.key" -out "$servers/mariadb-tls.crt" 2>/dev/null
mariadb-install-db --user=root --datadir="$servers/mariadb-tls" --auth-root-authentication-method=socket >/dev/null 2>&1
mariadbd --user=root --datadir="$servers/mariadb-tls" --bind-address=127.0.0.1 --port=33062 --ssl-cert="$servers/mariadb-tls.crt" --ssl-key="$servers/mariadb-tls.key" \
  --socket="$servers/mariadb-tls.sock" --pid-file="$servers/mariadb-tls.pid" --skip-log-bin >"$servers/mariadb-tls.log" 2>&1 &
for _ in $(seq 60); do [ -S "$servers/mariadb-tls.sock" ] && break; sleep 0.5; done
mariadb --socket="$servers/mariadb-tls.sock" -uroot -e "CREATE USER 'melsa'@'127.0.0.1' IDENTIFIED BY 'melsa-pass'; CREATE DATABASE shop;
  GRANT ALL ON *.* TO 'melsa'@'127.0.0.1' WITH GRANT OPTION;"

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

# ClickHouse (Debian's clickhouse-server 18.16): a minimal config in the temp folder, listening on
# 127.0.0.1 only, HTTP 8124 and native TCP 9001; no interserver port is configured, so none opens.
command -v /usr/sbin/clickhouse-server >/dev/null || { export DEBIAN_FRONTEND=noninteractive; apt-get install -y -qq clickhouse-server >/dev/null 2>&1 || { apt-get update -qq >/dev/null && apt-get install -y -qq clickhouse-server >/dev/null; }; }
mkdir -p "$servers/clickhouse"
cat >"$servers/clickhouse/config.xml" <<CONF
<?xml version="1.0"?>
<yandex>
    <logger><level>warning</level><log>$servers/clickhouse/server.log</log><errorlog>$servers/clickhouse/server.err.log</errorlog></logger>
    <listen_host>127.0.0.1</listen_host>
    <http_port>8124</http_port>
    <tcp_port>9001</tcp_port>
    <path>$servers/clickhouse/data/</path>
    <tmp_path>$servers/clickhouse/tmp/</tmp_path>
    <users_config>users.xml</users_config>
    <default_profile>default</default_profile>
    <default_database>default</default_database>
    <mark_cache_size>5368709120</mark_cache_size>
</yandex>
CONF
cat >"$servers/clickhouse/users.xml" <<CONF
<?xml version="1.0"?>
<yandex>
    <profiles><default/></profiles>
    <quotas><default/></quotas>
    <users>
        <default><password></password><networks><ip>127.0.0.1</ip></networks><profile>default</profile><quota>default</quota></default>
        <melsa><password>melsa-pass</password><networks><ip>127.0.0.1</ip></networks><profile>default</profile><quota>default</quota></melsa>
    </users>
</yandex>
CONF
/usr/sbin/clickhouse-server --config-file="$servers/clickhouse/config.xml" >"$servers/clickhouse/stdout.log" 2>&1 &
echo $! >"$servers/clickhouse/server.pid"
for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/8124) 2>/dev/null && break; sleep 0.5; done

# The stand-ins of stubs/ for servers no registry here serves (each file's top says what it stands
# in for), run by Debian's python3 (it has python3-bson).
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")/../stubs" && pwd)"
/usr/bin/python3 "$stubs/MongoServer/server.py" 27018 >"$servers/mongo.log" 2>&1 & echo $! >"$servers/mongo.pid"
/usr/bin/python3 "$stubs/BigQueryServer/server.py" 19050 >"$servers/bigquery.log" 2>&1 & echo $! >"$servers/bigquery.pid"
/usr/bin/python3 "$stubs/ClickHouseHttpFront/front.py" 8125 http://127.0.0.1:8124/ >"$servers/clickhouse-front.log" 2>&1 & echo $! >"$servers/clickhouse-front.pid"
/usr/bin/python3 "$stubs/InfluxDB3Server/server.py" 18181 melsa-token >"$servers/influxdb3.log" 2>&1 & echo $! >"$servers/influxdb3.pid"
/usr/bin/python3 "$stubs/LibSQLServer/server.py" 18080 "$servers/libsql.db" melsa-token >"$servers/libsql.log" 2>&1 & echo $! >"$servers/libsql.pid"
/usr/bin/python3 "$stubs/ElasticsearchServer/server.py" 19200 melsa melsa-pass >"$servers/elasticsearch.log" 2>&1 & echo $! >"$servers/elasticsearch.pid"
for port in 27018 19050 8125 18181 18080 19200; do
  for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.25; done
done
