#!/usr/bin/env bash
# Builds the site, makes its database when it is missing, and serves it on 127.0.0.1:8080
# through nginx and fastcgi-mono-server4, both in the background.
set -e
cd "$(dirname "$0")"
root=$PWD
dotnet build src -nologo -v q
[ -f src/App_Data/site.db ] || sqlite3 src/App_Data/site.db < src/App_Data/schema.sql

mkdir -p obj/nginx
pkill -f "fastcgi-mono-server4.*$root/src" || true
[ -f obj/nginx/nginx.pid ] && nginx -p "$root/obj/nginx" -c nginx.conf -s stop 2>/dev/null || true
cat > obj/nginx/nginx.conf <<CONF
pid nginx.pid;
error_log error.log;
events {}
http {
	access_log off;
	server {
		listen 127.0.0.1:8080;
		root $root/src;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass 127.0.0.1:9000;
		}
	}
}
CONF
nohup fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > obj/fastcgi.log 2>&1 &
nginx -p "$root/obj/nginx" -c nginx.conf

for i in $(seq 60); do
	[ "$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/)" != 502 ] && break
	sleep 1
done
echo "http://127.0.0.1:8080/upsale.aspx"
