#!/usr/bin/env bash
# Builds the program, starts the history API stand-in on a loopback port and runs the tests
# against it, with LocalApplicationData in a fresh temporary folder.
set -euo pipefail
cd "$(dirname "$0")/.."
work=$(mktemp -d)
api=""
trap '[[ -n $api ]] && kill "$api" 2>/dev/null; rm -rf "$work"' EXIT
export XDG_DATA_HOME="$work/data"

dotnet build src/TelviVo.csproj
dotnet build stubs/AuditApi/AuditApi.csproj
dotnet build tests/TelviVo.Tests.csproj

# A self-signed certificate for the stand-in, which the tests trust through SSL_CERT_FILE.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=localhost" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
    -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
export AUDIT_API_KEY="clave-$(openssl rand -hex 12)"
export AUDIT_API_CLIENT="Estudio de prueba"
Kestrel__Certificates__Default__Path="$work/cert.pem" Kestrel__Certificates__Default__KeyPath="$work/key.pem" \
    dotnet stubs/AuditApi/bin/Debug/net10.0/AuditApi.dll --urls "https://127.0.0.1:0" >"$work/api.log" 2>&1 &
api=$!
port=""
for _ in $(seq 1 100); do
    port=$(grep -oE 'https://127\.0\.0\.1:[0-9]+' "$work/api.log" | head -1 | sed 's/.*://') || true
    [[ -n $port ]] && break
    sleep 0.3
done
[[ -n $port ]] || { cat "$work/api.log"; echo "the history API stand-in did not start" >&2; exit 1; }
export AUDIT_API_URL="https://127.0.0.1:$port/api.php"

SSL_CERT_FILE="$work/cert.pem" dotnet test tests/TelviVo.Tests.csproj --no-build
