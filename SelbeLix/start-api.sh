#!/usr/bin/env bash
# Builds the API if needed, starts the management stand-in on a model file (port 31002) and serves
# the API on http://127.0.0.1:31001 with nginx + fastcgi-mono-server4.
#   SelbeLix/start-api.sh [MODEL.json]    (default: a copy of examples/model.json)
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
site="$root/SelbeLix/site"
run="${SELBELIX_RUN:-$root/.run/api}"
mkdir -p "$run/home" "$run/tmp" "$site/bin/app_data"
dotnet build "$root/SelbeLix/SelbeLix.csproj" -o "$site/bin" >"$run/build.log"
model="${1:-}"
if [ -z "$model" ]; then model="$run/model.json"; cp "$root/examples/model.json" "$model"; fi

python3 "$root/stubs/AzureManagement/azure_management.py" "$model" 31002 >"$run/management.log" 2>&1 &
echo $! >"$run/pids"
cat >"$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/nginx-error.log;
daemon off;
events {}
http {
  access_log $run/nginx-access.log;
  client_body_temp_path $run/tmp; fastcgi_temp_path $run/tmp; proxy_temp_path $run/tmp; uwsgi_temp_path $run/tmp; scgi_temp_path $run/tmp;
  server {
    listen 127.0.0.1:31001;
    root $site;
    location / {
      fastcgi_pass 127.0.0.1:31011;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
(cd "$site" && MONO_IOMAP=all HOME="$run/home" TMPDIR="$run/tmp" exec fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:31011 >"$run/fastcgi.log" 2>&1) &
echo $! >>"$run/pids"
nginx -c "$run/nginx.conf" >"$run/nginx.log" 2>&1 &
echo $! >>"$run/pids"
for i in $(seq 1 50); do
  code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:31001/services/selbelix/settings || true)
  [ "$code" != "000" ] && [ "$code" != "502" ] && break
  sleep 1
done
echo "SelbeLix API on http://127.0.0.1:31001/ (management stand-in on http://127.0.0.1:31002/)"
echo "stop it with: kill \$(cat $run/pids)"
