#!/usr/bin/env bash
# Starts DRAVILIN's B2B web service at http://127.0.0.1:$PORT (PORT defaults to 8080; FastCGI takes PORT+1):
# builds it, creates the database and loads the schema where they are missing, and runs ASP.NET in
# fastcgi-mono-server4 behind nginx until it is stopped (Ctrl-C or SIGTERM), which stops both.
# Runs as root, with PostgreSQL running: it creates the database as the postgres user.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=$((PORT + 1))
webroot=$PWD/src/DRAVILIN.WebService
run=$(mktemp -d)

dotnet build "$webroot" -nologo -v q

sql() { (cd / && runuser -u postgres -- psql -qtAc "$1"); }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'dravilin'")" = 1 ] || sql "CREATE ROLE dravilin LOGIN PASSWORD 'dravilin'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname = 'dravilin'")" = 1 ] || sql "CREATE DATABASE dravilin OWNER dravilin"
PGPASSWORD=dravilin PGOPTIONS="-c client_min_messages=warning" psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U dravilin -d dravilin -f src/DRAVILIN.Security/Schema.sql

cat > "$run/nginx.conf" <<EOF
daemon off;
pid $run/nginx.pid;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    server {
        listen 127.0.0.1:$PORT;
        root $webroot;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
EOF

fastcgi-mono-server4 /applications=/:"$webroot" /socket=tcp:127.0.0.1:$FASTCGI_PORT &
pids=$!
nginx -e "$run/error.log" -c "$run/nginx.conf" &
pids="$pids $!"
trap 'kill $pids 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM

echo "Medscheme: http://127.0.0.1:$PORT/AuthorizationRequest.svc"
echo "Discovery: http://127.0.0.1:$PORT/DiscoveryAuthRequest.svc"
wait -n
