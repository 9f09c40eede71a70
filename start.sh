#!/usr/bin/env bash
# Builds the web application, then serves src/ as /WPMobileProxy and stubs/BackOffice/ (the
# back-office stand-in) as /BackOffice at http://127.0.0.1:8080, with fastcgi-mono-server4 behind
# nginx. Stays in the foreground and ends every process it started when it ends.
set -eu
ROOT="$(cd "$(dirname "$0")" && pwd)"
RUN="$(mktemp -d /tmp/wpmobileproxy.XXXXXX)"
# The code builds paths with backslashes (\Central\XML\...).
export MONO_IOMAP=all

dotnet build "$ROOT/src/WPMobileProxy.csproj" -nologo -v quiet -nodeReuse:false

mkdir -p "$RUN/temp"
cat > "$RUN/nginx.conf" <<CONF
$( [ "$(id -u)" = 0 ] && echo "user root;" )
worker_processes 1;
error_log $RUN/error.log;
pid $RUN/nginx.pid;
events { worker_connections 256; }
http {
    access_log off;
    client_max_body_size 50m;
    client_body_temp_path $RUN/temp/body;
    fastcgi_temp_path $RUN/temp/fastcgi;
    proxy_temp_path $RUN/temp/proxy;
    uwsgi_temp_path $RUN/temp/uwsgi;
    scgi_temp_path $RUN/temp/scgi;
    server {
        listen 127.0.0.1:8080;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_split_path_info ^(.+?\.as[mp]x)(/.*)$;
            fastcgi_param PATH_INFO \$fastcgi_path_info;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_read_timeout 300s;
            fastcgi_pass unix:$RUN/fastcgi.sock;
        }
    }
}
CONF

PIDS=""
cleanup() {
    trap - EXIT INT TERM
    [ -n "$PIDS" ] && kill $PIDS 2>/dev/null
    wait
    rm -rf "$RUN"
}
trap cleanup EXIT
trap 'exit 0' INT TERM

fastcgi-mono-server4 "/applications=/WPMobileProxy:$ROOT/src,/BackOffice:$ROOT/stubs/BackOffice" "/socket=unix:$RUN/fastcgi.sock" &
PIDS="$PIDS $!"
nginx -p "$RUN" -c "$RUN/nginx.conf" -g 'daemon off;' &
PIDS="$PIDS $!"
echo "Serving http://127.0.0.1:8080/WPMobileProxy/ and http://127.0.0.1:8080/BackOffice/"
wait -n
