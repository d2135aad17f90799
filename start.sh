#!/usr/bin/env bash
# Starts PostgreSQL, a fresh database, the NETOPIA sandbox and the shop with the plug-in installed; prints the URLs.
set -euo pipefail
cd "$(dirname "$0")"

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

connection=$(scripts/postgres.sh)
db_name="nophost_$(date +%s)_$$"
su postgres -c "createdb $db_name"
export ConnectionStrings__Nop="$connection;Database=$db_name"
trap 'kill $(jobs -p) 2>/dev/null || true; sleep 1; su postgres -c "dropdb --if-exists --force $db_name"' EXIT
trap 'exit 130' INT TERM

dotnet build stubs/NetopiaSandbox -v q -nologo
dotnet build stubs/NopHost -v q -nologo

run=$(mktemp -d)
shop_port=$(free_port)
sandbox_port=$(free_port)
api_key=$(python3 -c 'import secrets; print(secrets.token_hex(16))')

dotnet stubs/NetopiaSandbox/bin/Debug/net10.0/NetopiaSandbox.dll --urls "https://127.0.0.1:$sandbox_port" --ApiKey "$api_key" \
  --CertificatePath "$run/sandbox-cert.pem" --PublicKeyPath "$run/sandbox-public-key.pem" >"$run/sandbox.log" 2>&1 &
for _ in $(seq 60); do curl -fsk -o /dev/null "https://127.0.0.1:$sandbox_port/api/health" && break; sleep 1; done
curl -fsk -o /dev/null "https://127.0.0.1:$sandbox_port/api/health" || { cat "$run/sandbox.log"; exit 1; }

(cd stubs/NopHost/bin/Debug/net10.0 && exec dotnet NopHost.dll --urls "http://127.0.0.1:$shop_port" \
  --Netopia:SandboxCertificate "$run/sandbox-cert.pem") >"$run/shop.log" 2>&1 &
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
