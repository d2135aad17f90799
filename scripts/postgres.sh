#!/usr/bin/env bash
# Installs (from Debian's packages) and starts PostgreSQL on this machine when it isn't running, then prints a
# connection string to it. Usage: scripts/postgres.sh  ->  Host=127.0.0.1;Port=5432;Username=postgres;Password=...
set -euo pipefail
PGPASS="${NOP_PG_PASSWORD:-postgres}"
if ! compgen -G "/usr/lib/postgresql/*/bin/postgres" >/dev/null; then
  (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql) >&2
fi
if ! pg_isready -q -h 127.0.0.1 -p 5432; then
  cluster=$(pg_lsclusters -h | awk 'NR==1 {print $1" "$2}')
  if [ -z "$cluster" ]; then
    version=$(ls /usr/lib/postgresql | sort -n | tail -1)
    pg_createcluster "$version" main >&2
    cluster="$version main"
  fi
  pg_ctlcluster $cluster start >&2
  for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done
fi
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD '$PGPASS'\"" >&2
echo "Host=127.0.0.1;Port=5432;Username=postgres;Password=$PGPASS"
