#!/bin/bash
# Installs PostgreSQL (Debian), starts it on 127.0.0.1 and creates the Flower shop database
# (role flower, password flower, database flowers) from flowers.sql beside this script.
# Safe to run again: each step is skipped when already done.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

if ! command -v pg_ctlcluster >/dev/null || [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi

ver="$(ls /usr/lib/postgresql | sort -V | tail -1)"
if ! pg_lsclusters -h | awk '{print $1, $2}' | grep -qx "$ver main"; then
    pg_createcluster "$ver" main
fi
if ! pg_lsclusters -h | awk -v v="$ver" '$1 == v && $2 == "main" {print $4}' | grep -q online; then
    pg_ctlcluster "$ver" main start
fi
port="$(pg_lsclusters -h | awk -v v="$ver" '$1 == v && $2 == "main" {print $3}')"

as_postgres() { runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 -p "$port" "$@"; }
if [ -z "$(as_postgres -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'flower'")" ]; then
    as_postgres -c "CREATE ROLE flower LOGIN PASSWORD 'flower'"
fi
if [ -z "$(as_postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'flowers'")" ]; then
    as_postgres -c "CREATE DATABASE flowers OWNER flower"
fi
PGPASSWORD=flower PGOPTIONS="-c client_min_messages=warning" psql -X -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$port" -U flower -d flowers -f "$here/flowers.sql"
echo "PostgreSQL $ver on 127.0.0.1:$port, database flowers ready"
