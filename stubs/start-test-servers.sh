#!/usr/bin/env bash
# Starts the servers the integration tests talk to, all on 127.0.0.1, and waits until each
# answers. Safe to run again: whatever already answers is left alone.
#   PostgreSQL (Debian's package, installed if missing)  5432  role/db talletix_test
#   S3: moto_server                                       5005
#   MongoDB stand-in (stubs/MongoDbServer)                27017
#   Elasticsearch stand-in (stubs/ElasticsearchServer)    9200
#   Ollama stand-in (stubs/OllamaServer)                  11434
# The tests read TALLETIX_TEST_POSTGRES, TALLETIX_TEST_S3, TALLETIX_TEST_MONGODB,
# TALLETIX_TEST_ELASTICSEARCH and TALLETIX_TEST_OLLAMA, each defaulting to the address above.
set -euo pipefail
cd "$(dirname "$0")/.."
run_dir=${TALLETIX_TEST_SERVERS_DIR:-/tmp/talletix-test-servers}
mkdir -p "$run_dir"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_for() { # name port
  for _ in $(seq 1 120); do
    listening "$2" && { echo "$1 is up on 127.0.0.1:$2"; return 0; }
    sleep 0.5
  done
  echo "$1 did not start on 127.0.0.1:$2; see $run_dir/$1.log" >&2
  cat "$run_dir/$1.log" >&2 2>/dev/null || true
  return 1
}

start() { # name port command...
  local name=$1 port=$2; shift 2
  if ! listening "$port"; then
    nohup "$@" >"$run_dir/$name.log" 2>&1 &
  fi
  wait_for "$name" "$port"
}

# PostgreSQL
if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
pg_version=$(ls /usr/lib/postgresql | sort -V | tail -1)
pg_lsclusters -h | grep -q "^$pg_version main" || pg_createcluster "$pg_version" main
if ! listening 5432; then
  pg_ctlcluster "$pg_version" main start
fi
wait_for postgres 5432
psql_admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tA "$@"; }
[ "$(psql_admin -c "SELECT 1 FROM pg_roles WHERE rolname = 'talletix_test'")" = 1 ] ||
  psql_admin -c "CREATE ROLE talletix_test LOGIN PASSWORD 'talletix_test'"
[ "$(psql_admin -c "SELECT 1 FROM pg_database WHERE datname = 'talletix_test'")" = 1 ] ||
  psql_admin -c "CREATE DATABASE talletix_test OWNER talletix_test"

# S3 (moto ships with this machine kind's Python; PyPI is not reachable from here)
if ! command -v moto_server >/dev/null; then
  pip install 'moto[server]' || { echo "moto_server is missing and cannot be installed" >&2; exit 1; }
fi
start s3 5005 moto_server -H 127.0.0.1 -p 5005

# Stand-ins
for stub in MongoDbServer:27017 ElasticsearchServer:9200 OllamaServer:11434; do
  name=${stub%%:*} port=${stub##*:}
  if ! listening "$port"; then
    dotnet build "stubs/$name/$name.csproj" -c Release -o "$run_dir/bin/$name" -nologo -v q >"$run_dir/$name.build.log" 2>&1 ||
      { cat "$run_dir/$name.build.log" >&2; exit 1; }
  fi
  start "$name" "$port" dotnet "$run_dir/bin/$name/$name.dll" "$port"
done
