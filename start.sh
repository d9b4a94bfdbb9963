#!/usr/bin/env bash
# Builds if needed, starts the cloud stand-in and the site (nginx + fastcgi-mono-server4) and runs
# until Ctrl-C (or TERM), then stops all it started.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
SITE_PORT=5080 STANDIN_PORT=5081 FASTCGI_PORT=5082
RUN=$ROOT/.run
mkdir -p "$RUN" src/App_Data

dotnet build -nologo -v q src/WVDStarter.csproj
dotnet build -nologo -v q stubs/AzureStandIn/AzureStandIn.csproj

pids=()
cleanup() {
  trap - EXIT INT TERM
  [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null || true
  for pid in "${pids[@]}"; do pkill -P "$pid" 2>/dev/null || true; kill "$pid" 2>/dev/null || true; done
  wait 2>/dev/null || true
}
trap cleanup EXIT
trap 'exit 0' INT TERM

# The stand-in: an HTTPS proxy answering for the cloud hosts the code calls, with its own CA.
dotnet stubs/AzureStandIn/bin/Debug/net10.0/AzureStandIn.dll --port $STANDIN_PORT \
  --ca "$RUN/standin-ca.crt" --data stubs/AzureStandIn/data.json > "$RUN/standin.log" 2>&1 &
pids+=($!)
for _ in $(seq 100); do grep -q "listening" "$RUN/standin.log" 2>/dev/null && break; sleep 0.2; done
cert-sync --quiet --user "$RUN/standin-ca.crt" > /dev/null

# Settings for a run against the stand-in (Web.config stays as it is).
cat > src/App_Data/appSettings.config <<XML
<appSettings>
  <add key="ida:TenantId" value="11111111-1111-1111-1111-111111111111" />
  <add key="ida:ClientId" value="22222222-2222-2222-2222-222222222222" />
  <add key="ida:ClientSecret" value="standin-secret" />
  <add key="ida:RedirectUri" value="http://localhost:$SITE_PORT/" />
  <add key="ida:PostLogoutRedirectUri" value="http://localhost:$SITE_PORT/Account/SignOutCallback" />
  <add key="config:featureMode" value="6" />
  <add key="config:Debug" value="1" />
  <add key="config:reportToVendor" value="1" />
  <add key="config:logAnalyticsWorkspaceId" value="44444444-4444-4444-4444-444444444444" />
  <add key="config:logAnalyticsSharedKey" value="$(sed -n 's/.*"sharedKey": *"\([^"]*\)".*/\1/p' stubs/AzureStandIn/data.json | head -1)" />
</appSettings>
XML

export http_proxy=http://127.0.0.1:$STANDIN_PORT https_proxy=http://127.0.0.1:$STANDIN_PORT no_proxy=localhost,127.0.0.1
fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$RUN/site.log" 2>&1 &
pids+=($!)

cat > "$RUN/nginx.conf" <<NGINX
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/nginx-body;
  fastcgi_temp_path $RUN/nginx-fastcgi;
  server {
    listen 127.0.0.1:$SITE_PORT;
    server_name localhost;
    root $ROOT/src;
    location / {
      fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
NGINX
nginx -c "$RUN/nginx.conf" -p "$RUN" &
pids+=($!)

for _ in $(seq 300); do curl -sf -o /dev/null "http://localhost:$SITE_PORT/Home/About" && break; sleep 0.5; done
echo "Site:  http://localhost:$SITE_PORT/"
echo "Browser proxy (for the sign-in pages): http://127.0.0.1:$STANDIN_PORT (its CA: $RUN/standin-ca.crt)"
echo "Stand-in state: http://127.0.0.1:$STANDIN_PORT/_state   Ctrl-C stops."
wait
