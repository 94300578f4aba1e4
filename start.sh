#!/usr/bin/env bash
# Builds TwoFactorDll, assembles the web root in .site/www from Pages/, stubs/Pages/ and the DLL (as
# RD Web Access lays out its Pages folder), starts the melroNix stand-in, fastcgi-mono-server4 and
# nginx on 127.0.0.1, prints the login URL, and stops all three when it is stopped.
# Ports: PORT (nginx, default 8080) and FCGI_PORT (default 9090); the stand-in's port is the one that
# BaseUrl in Pages/web.config names.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
port=${PORT:-8080}
fcgi_port=${FCGI_PORT:-9090}
site=$root/.site

rm -rf "$site"
mkdir -p "$site/www/bin" "$site/nginx/temp"
dotnet build src/TwoFactorDll.csproj -c Release -o "$site/build" -nologo -v q
dotnet build stubs/MelronixStandIn/MelronixStandIn.csproj -c Release -o "$site/standin" -nologo -v q
cp -r Pages/. stubs/Pages/. "$site/www/"
cp "$site/build/TwoFactorDll.dll" "$site/www/bin/"
: > "$site/outbox.log"

pids=()
cleanup() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap cleanup EXIT
trap 'exit 0' INT TERM

dotnet "$site/standin/MelronixStandIn.dll" "$root/Pages/web.config" "$site/standin/users.json" "$site/outbox.log" &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$site/www" /socket=tcp:127.0.0.1:"$fcgi_port" > "$site/fastcgi.log" 2>&1 &
pids+=($!)
cat > "$site/nginx/nginx.conf" <<CONF
daemon off;
pid $site/nginx/nginx.pid;
error_log $site/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $site/nginx/temp/body;
  fastcgi_temp_path $site/nginx/temp/fastcgi;
  proxy_temp_path $site/nginx/temp/proxy;
  uwsgi_temp_path $site/nginx/temp/uwsgi;
  scgi_temp_path $site/nginx/temp/scgi;
  server {
    listen 127.0.0.1:$port;
    root $site/www;
    location / {
      fastcgi_pass 127.0.0.1:$fcgi_port;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF
nginx -p "$site/nginx" -c "$site/nginx/nginx.conf" &
pids+=($!)

# The first request compiles the pages; wait until the login page answers.
for _ in $(seq 1 120); do
  if curl -fs -o /dev/null "http://127.0.0.1:$port/en-US/login.aspx"; then break; fi
  sleep 1
done
echo "Sign in at http://127.0.0.1:$port/en-US/login.aspx (outbox: $site/outbox.log)"
wait
