#!/usr/bin/env bash
# Builds, then serves the site (or the site folder given) at http://127.0.0.1:8080/ under nginx and Mono's
# FastCGI server, beside the ID-porten stand-in on 127.0.0.1:8090. Ctrl-C, or ending this script, ends all three.
set -e
cd "$(dirname "$0")"
site=$(realpath "${1:-Garnoto}")
dotnet build Garnoto/Garnoto.csproj -nologo -v q
dotnet build stubs/IdPorten/IdPorten.csproj -nologo -v q
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
error_log $run/error.log;
pid $run/nginx.pid;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:8080;
    root $site;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 130' INT TERM
mono stubs/IdPorten/bin/Debug/net48/IdPorten.exe http://127.0.0.1:8090/ "$site/aldefen.minid.spmeta.config" &
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9000 &
nginx -p "$run" -c "$run/nginx.conf" -g 'daemon off;' &
echo "Site: http://127.0.0.1:8080/"
wait
