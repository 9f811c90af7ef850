#!/usr/bin/env bash
# Starts the admin API stand-in (http://127.0.0.1:31005/) and the admin portal stand-in with the
# extension (https://127.0.0.1:31004/SelbeLixAdmin/{action}, self-signed), after the API's start.
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
site="$root/stubs/PortalHost/site"
run="${SELBELIX_PORTAL_RUN:-$root/.run/portal}"
mkdir -p "$run/home" "$run/tmp"
dotnet build "$root/SelbeLix.WAP.AzureConnect.AdminExtension/SelbeLix.WAP.AzureConnect.AdminExtension.csproj" -o "$site/bin" >"$run/build.log"
[ -f "$run/portal.key" ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout "$run/portal.key" -out "$run/portal.crt" -subj /CN=127.0.0.1 -days 365 2>/dev/null

python3 "$root/stubs/AdminApi/admin_api.py" 31005 >"$run/admin-api.log" 2>&1 &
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
    listen 127.0.0.1:31004 ssl;
    ssl_certificate $run/portal.crt;
    ssl_certificate_key $run/portal.key;
    root $site;
    location / {
      fastcgi_pass 127.0.0.1:31014;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param HTTPS on;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
(cd "$site" && MONO_IOMAP=all HOME="$run/home" TMPDIR="$run/tmp" exec fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:31014 >"$run/fastcgi.log" 2>&1) &
echo $! >>"$run/pids"
nginx -c "$run/nginx.conf" >"$run/nginx.log" 2>&1 &
echo $! >>"$run/pids"
for i in $(seq 1 60); do
  code=$(curl -sk -o /dev/null -w '%{http_code}' -X POST -d '' https://127.0.0.1:31004/SelbeLixAdmin/Products || true)
  [ "$code" != "000" ] && [ "$code" != "502" ] && break
  sleep 1
done
echo "Admin portal stand-in on https://127.0.0.1:31004/SelbeLixAdmin/ (admin API stand-in on http://127.0.0.1:31005/)"
echo "stop it with: kill \$(cat $run/pids)"
