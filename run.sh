#!/usr/bin/env bash
# ./run.sh test  : installs what is missing (Mono, PostgreSQL), starts PostgreSQL, creates the database from
#                  src/schema.sql, builds and runs the tests
# ./run.sh start : the same set-up, then starts the wallet web service / SMS gateway stand-in (stubs/) in the
#                  background and the service in the foreground
set -euo pipefail
cd "$(dirname "$0")"

install() {
    if ! command -v mono >/dev/null || ! command -v pg_lsclusters >/dev/null || ! command -v python3 >/dev/null; then
        apt-get update -q
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete postgresql python3
    fi
}

database() {
    if [ -z "$(pg_lsclusters -h)" ]; then
        pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -n 1)" main
    fi
    read -r version cluster _ < <(pg_lsclusters -h | head -n 1)
    pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
    as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
    for _ in $(seq 30); do as_postgres -c "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
    as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'cardsservice'" | grep -q 1 ||
        as_postgres -c "CREATE ROLE cardsservice LOGIN PASSWORD 'cardsservice'"
    as_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'cardsservice'" | grep -q 1 ||
        as_postgres -c "CREATE DATABASE cardsservice OWNER cardsservice"
    PGPASSWORD=cardsservice psql -h 127.0.0.1 -U cardsservice -d cardsservice -v ON_ERROR_STOP=1 -q -f src/schema.sql
}

install
database
case "${1:-}" in
    test)
        dotnet build src
        dotnet test tests/zenvaLix.Tests
        ;;
    start)
        dotnet build src
        python3 stubs/wallet.py 8081 &
        exec mono src/bin/Debug/net48/zenvaLix.exe
        ;;
    *)
        echo "usage: ./run.sh test | start" >&2
        exit 2
        ;;
esac
