#!/usr/bin/env bash
# Starts the example host with its stubs: GoCardless API replacement (:5070), licence server stand-in (:5090), host (:5080).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GoCardlessPayment.slnx -v q -nologo
dotnet run --no-build --project stubs/GoCardless -- --urls http://127.0.0.1:5070 &
dotnet run --no-build --project stubs/Licence -- --urls http://127.0.0.1:5090 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet run --no-build --project stubs/NopHost -- --urls http://127.0.0.1:5080
