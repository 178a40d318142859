#!/bin/bash
# Starts the site on http://127.0.0.1:8080/ (nginx + fastcgi-mono-server4) with the SQL Server
# and gateway stand-ins from stubs/, until stopped (Ctrl-C). Builds first if needed.
cd "$(dirname "$0")"
ROOT="$PWD"
[ -f src/bin/bratalix.dll ] || ./build.sh || exit 1
RUN="$ROOT/.run"
rm -rf "$RUN"; mkdir -p "$RUN" src/App_Data/mail src/profileimages
pids=""
stop() { kill $pids 2>/dev/null; nginx -p "$RUN" -c "$RUN/nginx.conf" -s stop 2>/dev/null; wait 2>/dev/null; }
trap 'stop; exit 0' INT TERM
trap stop EXIT
wait_port() { for i in $(seq 1 120); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; return 1; }

dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll src/App_Data/schema.sql > "$RUN/sqlserver.log" 2>&1 & pids="$pids $!"
dotnet stubs/Gateways/bin/Debug/net10.0/Gateways.dll --urls http://127.0.0.1:8090 > "$RUN/gateways.log" 2>&1 & pids="$pids $!"
(cd src && exec fastcgi-mono-server4 --applications=/:"$ROOT/src" --socket=tcp:127.0.0.1:9000 --printlog --loglevels=Standard) > "$RUN/fastcgi.log" 2>&1 & pids="$pids $!"
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/body;
  fastcgi_temp_path $RUN/fastcgi;
  client_max_body_size 10m;
  server {
    listen 127.0.0.1:8080;
    location / {
      root $ROOT/src;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -p "$RUN" -c "$RUN/nginx.conf" & pids="$pids $!"
wait_port 1433 && wait_port 8090 && wait_port 9000 && wait_port 8080 || { stop; exit 1; }
echo "site on http://127.0.0.1:8080/ (logs in .run/)"
wait
