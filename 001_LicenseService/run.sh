#!/bin/sh
# Builds the licence service and serves it at http://ADDRESS:PORT/ (default 127.0.0.1:8080): Debian's
# nginx in front of fastcgi-mono-server4, until stopped (Ctrl-C or SIGTERM).
#   001_LicenseService/run.sh [PORT] [ADDRESS]
# SITE names the site folder (default: this folder); its database is SITE/App_Data/license.db, made
# anew at each start. BIN names a folder with LicenseService.dll and ServiceStack.dll already built.
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
address=${2:-127.0.0.1}
site=${SITE:-$here}
run=$site/obj/run
mkdir -p "$site/bin" "$site/App_Data" "$run"
if [ -z "$BIN" ]; then
    dotnet build "$here/LicenseService.csproj"
else
    cp "$BIN/LicenseService.dll" "$BIN/ServiceStack.dll" "$site/bin/"
fi
[ "$site" = "$here" ] || cp "$here/Global.asax" "$here/Web.config" "$site/"

cat > "$run/nginx.conf" <<CONF
daemon off;
user $(id -un);
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log $run/access.log;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  server {
    listen $address:$port;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME $site\$fastcgi_script_name;
      fastcgi_pass unix:$run/fastcgi.sock;
    }
  }
}
CONF

rm -f "$run/fastcgi.sock"
fastcgi-mono-server4 /applications=/:"$site/" /socket=unix /filename="$run/fastcgi.sock" &
fastcgi=$!
nginx -c "$run/nginx.conf" &
web=$!
trap 'kill $web $fastcgi 2>/dev/null; wait' EXIT INT TERM
echo "Licence service at http://$address:$port/"
wait $web
