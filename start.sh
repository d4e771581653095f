#!/usr/bin/env bash
# Builds the site and the stand-in API server, brings the front-end files and serves the site on
# http://127.0.0.1:8080/ (nginx -> fastcgi-mono-server4 on 127.0.0.1:9000, stand-in API server on
# 127.0.0.1:5080). Stays in the foreground; Ctrl-C stops what it started.
set -e
cd "$(dirname "$0")"
root=$(pwd)

dotnet build src/IframeMidetec.csproj
dotnet build stubs/Jarvis/JarvisStub.csproj

if [ ! -f node_modules/jquery/package.json ] || [ ! -f node_modules/bootstrap/package.json ]; then
    npm install --no-save --no-package-lock --prefix "$root" jquery@3 bootstrap@3
fi
mkdir -p src/Scripts src/Content
rm -f src/Scripts/jquery-*.js
jquery=$(node -p "require('./node_modules/jquery/package.json').version")
cp node_modules/jquery/dist/jquery.js "src/Scripts/jquery-$jquery.js"
cp node_modules/bootstrap/dist/js/bootstrap.js src/Scripts/
cp node_modules/bootstrap/dist/css/bootstrap.css src/Content/

setting() {
    sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/Web.config
}

run=$(mktemp -d)
sed -e "s|@SITE@|$root/src|" -e "s|@RUN@|$run|" nginx.conf > "$run/nginx.conf"

pids=()
stop() {
    trap - INT TERM EXIT
    kill "${pids[@]}" 2>/dev/null || true
    wait "${pids[@]}" 2>/dev/null || true
    rm -rf "$run"
}
trap 'stop; exit 0' INT TERM
trap stop EXIT

mono stubs/Jarvis/bin/JarvisStub.exe 5080 "$(setting jarvisUsr)" "$(setting jarvisPass)" stubs/Jarvis/data.json &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 &
pids+=($!)
nginx -p "$run" -c "$run/nginx.conf" &
pids+=($!)

echo "IframeMidetec on http://127.0.0.1:8080/ (Ctrl-C stops it)"
wait
