#!/usr/bin/env bash
# Starts PostgreSQL, a fresh database, the NETOPIA sandbox and the shop with the plug-in installed; prints the URLs.
set -euo pipefail
cd "$(dirname "$0")"

as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi; }
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

if ! command -v pg_ctlcluster >/dev/null; then
  if [ "$(id -u)" = 0 ]; then apt-get install -y postgresql; else sudo apt-get install -y postgresql; fi
fi
cluster=$(pg_lsclusters -h | head -n1)
[ -n "$cluster" ] || { echo "no PostgreSQL cluster found" >&2; exit 1; }
read -r pg_version pg_name pg_port pg_status _ <<<"$cluster"
[ "$pg_status" = online ] || { if [ "$(id -u)" = 0 ]; then pg_ctlcluster "$pg_version" "$pg_name" start; else sudo pg_ctlcluster "$pg_version" "$pg_name" start; fi; }

db_user=$(id -un)
db_name=${NOPHOST_DB:-nophost}
as_postgres psql -p "$pg_port" -qtAc "SELECT 1 FROM pg_roles WHERE rolname = '$db_user'" | grep -q 1 \
  || as_postgres createuser -p "$pg_port" "$db_user"
as_postgres dropdb -p "$pg_port" --if-exists --force "$db_name"
as_postgres createdb -p "$pg_port" -O "$db_user" "$db_name"
export ConnectionStrings__Nop="Host=/var/run/postgresql;Port=$pg_port;Username=$db_user;Database=$db_name"

dotnet build stubs/NetopiaSandbox -v q -nologo
dotnet build stubs/NopHost -v q -nologo

run=$(mktemp -d)
shop_port=${SHOP_PORT:-$(free_port)}
sandbox_port=${SANDBOX_PORT:-$(free_port)}
api_key=$(python3 -c 'import secrets; print(secrets.token_hex(16))')
trap 'kill $(jobs -p) 2>/dev/null' EXIT INT TERM

dotnet run --no-build --project stubs/NetopiaSandbox -- --urls "https://127.0.0.1:$sandbox_port" --ApiKey "$api_key" \
  --CertificatePath "$run/sandbox-cert.pem" --PublicKeyPath "$run/sandbox-public-key.pem" >"$run/sandbox.log" 2>&1 &
for _ in $(seq 60); do [ -s "$run/sandbox-public-key.pem" ] && [ -s "$run/sandbox-cert.pem" ] && break; sleep 1; done
[ -s "$run/sandbox-cert.pem" ] || { cat "$run/sandbox.log"; exit 1; }

dotnet run --no-build --project stubs/NopHost -- --urls "http://127.0.0.1:$shop_port" \
  --Netopia:SandboxCertificate "$run/sandbox-cert.pem" >"$run/shop.log" 2>&1 &
for _ in $(seq 90); do curl -fs -o /dev/null "http://127.0.0.1:$shop_port/" && break; sleep 1; done
curl -fs -o /dev/null "http://127.0.0.1:$shop_port/" || { cat "$run/shop.log"; exit 1; }

cat <<EOF

Shop:            http://127.0.0.1:$shop_port/
Shop admin:      http://127.0.0.1:$shop_port/Admin
Configure page:  http://127.0.0.1:$shop_port/Admin/NetopiaPaymentSettings/Configure
NETOPIA sandbox: https://127.0.0.1:$sandbox_port/   (API base URL for the configure page)
Sandbox API key: $api_key
POS signature:   any value, e.g. NOPHOST-SANDBOX
Database:        $db_name   Logs: $run
Sandbox public key (PEM):
$(cat "$run/sandbox-public-key.pem")

Press Ctrl+C to stop.
EOF
wait
