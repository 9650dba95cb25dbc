#!/usr/bin/env bash
# Builds, then starts the controller stand-in, the VPN driver stand-in and the service on loopback
# ports, prints the profile link to add and the UI port, and stops everything when the service ends.
# Settings (environment): DATA (folder, default a new temporary one), CONTROLLER_PORT (8443),
# DRIVER_PORT (9000), UI_PORT (9100), CLIENT_TYPE (Desktop), LOG_LEVEL (Info).
set -euo pipefail
cd "$(dirname "$0")/.."
DATA=${DATA:-$(mktemp -d)}
CONTROLLER_PORT=${CONTROLLER_PORT:-8443}
DRIVER_PORT=${DRIVER_PORT:-9000}
UI_PORT=${UI_PORT:-9100}
mkdir -p "$DATA/controller" "$DATA/service"

dotnet build -v q -nologo >/dev/null
dotnet run --no-build --project stubs/Controller -- --port "$CONTROLLER_PORT" --data "$DATA/controller" \
  >"$DATA/controller.log" 2>&1 &
pids=($!)
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
until grep -q "Profile URL" "$DATA/controller.log"; do sleep 0.5; done
dotnet run --no-build --project stubs/Vpnd -- --port "$DRIVER_PORT" --controller-ca "$DATA/controller/ca.crt" \
  --token-key "$DATA/controller/signing-public.pem" >"$DATA/vpnd.log" 2>&1 &
pids+=($!)
mkdir -p "$DATA/service/certificates"
cp "$DATA"/controller/certificates/*.p12 "$DATA/service/certificates/" 2>/dev/null || true

grep "Profile URL" "$DATA/controller.log"
echo "UI port: $UI_PORT (UI stand-in: dotnet run --project stubs/UiClient -- --port $UI_PORT)"
echo "Logs and data: $DATA"
dotnet run --no-build --project app -- --data "$DATA/service" --ui-port "$UI_PORT" --driver-port "$DRIVER_PORT" \
  --client-type "${CLIENT_TYPE:-Desktop}" --log-level "${LOG_LEVEL:-Info}" >"$DATA/service.out" 2>&1
