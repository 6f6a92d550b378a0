#!/usr/bin/env bash
# Builds the program and serves this folder as the site on 127.0.0.1:${PORT:-8080}
# (nginx, with fastcgi-mono-server4 on the next port) until stopped.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
port=${PORT:-8080}
dotnet build Backend.csproj -nologo -v q
tmp=$(mktemp -d)
cat > "$tmp/nginx.conf" <<CONF
daemon off;
worker_processes 1;
pid $tmp/nginx.pid;
error_log $tmp/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $tmp/body;
    fastcgi_temp_path $tmp/fastcgi;
    proxy_temp_path $tmp/proxy;
    uwsgi_temp_path $tmp/uwsgi;
    scgi_temp_path $tmp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $root;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$((port + 1));
        }
    }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:$((port + 1)) &
mono_pid=$!
nginx -c "$tmp/nginx.conf" &
nginx_pid=$!
trap 'kill $nginx_pid $mono_pid 2>/dev/null; wait; rm -rf "$tmp"' EXIT INT TERM
echo "Serving on http://127.0.0.1:$port/ (Msg.ashx?action=add, WebAjax/AddUser.aspx)"
wait
