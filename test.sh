#!/usr/bin/env bash
# Builds every project and runs the tests against PostgreSQL on this machine (installed and started when missing).
set -euo pipefail
cd "$(dirname "$0")"
export ConnectionStrings__Nop="$(scripts/postgres.sh)"
dotnet build MelveVoNETOPIAPayments.sln -nologo -v q
log=$(mktemp)
set +e
dotnet test MelveVoNETOPIAPayments.sln --no-build -nologo -v q 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
set -e
awk '{ for (i = 1; i < NF; i++) { if ($i == "Passed:") p += $(i + 1); if ($i == "Failed:") f += $(i + 1) } }
     END { printf "%d passed, %d failed\n", p, f }' FS='[ ,]+' "$log"
exit "$status"
