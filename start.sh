#!/usr/bin/env bash
# Starts the synchronizer: the stand-in server (Jira, TFS Git, analytics) on 127.0.0.1:8090 and the
# web application (fastcgi-mono-server4 behind nginx) on http://127.0.0.1:8080/. Ctrl-C stops all.
# PORT, STANDIN_PORT and FASTCGI_PORT change the ports.
set -euo pipefail
port=${PORT:-8080} standin=${STANDIN_PORT:-8090} fastcgi=${FASTCGI_PORT:-9000}
root="$(cd "$(dirname "$0")" && pwd)"
run="$root/.run"
mkdir -p "$run" "$root/src/App_Data/log"
export GOOGLE_ANALYTICS_URL="http://127.0.0.1:$standin/collect"

[ -f "$root/src/bin/synchronizer.dll" ] || dotnet build "$root/src/synchronizer.csproj"
[ -f "$root/stubs/JiraServer/bin/JiraServer.exe" ] || dotnet build "$root/stubs/JiraServer/JiraServer.csproj"
[ -f "$root/src/App_Data/tfs-store.json" ] || cp "$root/stubs/Tfs/seed.json" "$root/src/App_Data/tfs-store.json"

cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $run/nginx-access.log;
    client_body_temp_path $run;
    fastcgi_temp_path $run;
    proxy_temp_path $run;
    uwsgi_temp_path $run;
    scgi_temp_path $run;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:$port;
        root $root/src;
        location / {
            fastcgi_pass 127.0.0.1:$fastcgi;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; exit' INT TERM EXIT
mono "$root/stubs/JiraServer/bin/JiraServer.exe" 127.0.0.1 $standin "$root/stubs/JiraServer/jira-seed.json" "$root/src/App_Data/tfs-store.json" > "$run/stand-in.log" 2>&1 &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:$fastcgi > "$run/fastcgi.log" 2>&1 &
pids+=($!)
nginx -c "$run/nginx.conf" -g "daemon off;" &
pids+=($!)

echo "Synchronizer: http://127.0.0.1:$port/  (log on as alice, domain TFS, password alice-pw)"
echo "Stand-ins: Jira http://127.0.0.1:$standin/jira (alice / alice-pw), TFS http://127.0.0.1:$standin/tfs (TFS\\alice / alice-pw)"
wait
