#!/usr/bin/env bash
# Starts the portal with every stand-in: the Cloud stand-in (sign-in, Graph, Key Vault, Resource
# Manager, ...), the worker engine stand-in, the agent stand-in, then the portal itself.
# Usage: bash stubs/start.sh        (Ctrl+C stops everything)
# Overrides: PORTAL_PORT (5001), CLOUD_PORT (5443), RUN_DIR (.run/exchange), NO_BUILD=1.
set -euo pipefail
repo="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
if [ -z "${Kestrel__Certificates__Default__Path:-}" ]; then exec bash "$repo/stubs/trust.sh" bash "$0" "$@"; fi

portal_port="${PORTAL_PORT:-5001}"
cloud_port="${CLOUD_PORT:-5443}"
run_dir="${RUN_DIR:-$repo/.run/exchange}"
cloud="https://localhost:$cloud_port"
portal="https://localhost:$portal_port"
tenant=11111111-1111-1111-1111-111111111111
mkdir -p "$run_dir"

[ -n "${NO_BUILD:-}" ] || dotnet build "$repo/Portal.sln" -v q -nologo >/dev/null
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT INT TERM

# Waits until the command succeeds (two minutes at most).
wait_for() {
  for _ in $(seq 1 120); do
    if eval "$1"; then return 0; fi
    sleep 1
  done
  echo "$2 did not start" >&2
  exit 1
}

# Settings shared by the portal and the stand-ins that use the portal's library. The names hold a
# colon, as the code reads them (some as environment variables).
common=(
  "config:KeyVaultUri=https://127.0.0.1:$cloud_port/"
  "config:LocalExchangePath=$run_dir"
  "config:ResourceManagerEndpoint=$cloud/"
  "AzureAd:Instance=$cloud/"
  "AzureAd:Cloud=AzurePublicCloud"
  "IDENTITY_ENDPOINT=$cloud/msi/token"
  "IDENTITY_HEADER=stand-in"
)

(cd "$repo/stubs/Cloud" && exec dotnet bin/Debug/net10.0/Cloud.dll --urls "$cloud" --Logging:LogLevel:Microsoft.AspNetCore=Warning) &
wait_for 'curl -s -o /dev/null --cacert "$SSL_CERT_FILE" "$cloud/$tenant/v2.0/.well-known/openid-configuration"' "The Cloud stand-in"

(cd "$repo/stubs/Engine" && exec env "${common[@]}" dotnet bin/Debug/net10.0/Engine.dll) &
# The portal loads the scenes at start, so the engine seeds the database first.
wait_for 'grep -qs "Engine started" "$run_dir/WorkerEngine.log"' "The engine stand-in"

(cd "$repo/src" && exec env "${common[@]}" \
  "AzureAd:TenantId=$tenant" \
  "AzureAd:ClientId=22222222-2222-2222-2222-222222222222" \
  "AzureAd:ClientSecret=portal-secret" \
  "AzureAd:CallbackPath=/signin-oidc" \
  "DownstreamApi:BaseUrl=$cloud/v1.0" \
  "DownstreamApi:Scopes=$cloud/User.Read" \
  "config:Administrators=99999999-0000-0000-0000-000000000001" \
  "config:UpdateFeedUri=$cloud/deployment/version.json" \
  "config:WinGetSourceUri=$cloud/winget" \
  WEBSITE_OWNER_NAME=33333333-3333-3333-3333-333333333333+rg-portal-WestEuropewebspace \
  WEBSITE_RESOURCE_GROUP=rg-portal \
  WEBSITE_SITE_NAME=portal-contoso \
  WEBSITE_HOSTNAME="localhost:$portal_port" \
  dotnet bin/Debug/net10.0/Portal.dll --urls "$portal") &
wait_for 'curl -s -o /dev/null --cacert "$SSL_CERT_FILE" "$portal/Download/ThirdPartyNotice"' "The portal"

(cd "$repo/stubs/Agent" && exec env "${common[@]}" dotnet bin/Debug/net10.0/Agent.dll "wss://localhost:$portal_port") &

echo "Portal is up: $portal/Account/SignIn"
echo "Sign in as admin@contoso.example (full admin), helpdesk@contoso.example (role rows only) or guest@contoso.example (no role)."
echo "REST API: header ApiKey with the vault secret Hydra-RESTAccess (rest-key-standin)."
wait
