#!/usr/bin/env bash
# Starts the back end here, laid out as its code expects, with the SQL Server stand-in and the
# outside services stand-in (stubs/OutsideServices) beside it.
#   ./start.sh          build, lay out and start them; returns once the API answers
#   ./start.sh stop     stop them
# Settings (environment): PORT (API, default 5080), SQL_PORT (stand-in, default 14330),
# OUTSIDE_PORT (outside services stand-in, default 14331; appsettings.json points at 14331),
# RUN_DIR (default .run in this folder).
#
# Layout under RUN_DIR, the TVTools folder of the code:
#   webaccessapi/                 applicationDir: config.xml (read from the parent of the app
#                                 folder), FenleVia.pfx (made at first start)
#   webaccessapi/FenleVia/        the program and its appsettings.json; the working directory
#   medias/, uploads/             mediasDir and uploadMedias
#   sql/                          the stand-in's databases
#   outside/                      the outside services stand-in's data
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
PORT="${PORT:-5080}"
SQL_PORT="${SQL_PORT:-14330}"
OUTSIDE_PORT="${OUTSIDE_PORT:-14331}"
RUN_DIR="${RUN_DIR:-$ROOT/.run}"
mkdir -p "$RUN_DIR"
RUN_DIR="$(cd "$RUN_DIR" && pwd)"
WEB="$RUN_DIR/webaccessapi"
APP="$WEB/FenleVia"

stop_one() {
    local pidfile="$RUN_DIR/$1.pid"
    if [ -f "$pidfile" ]; then
        # Each was started as the leader of its own process group: stop the group.
        kill -- "-$(cat "$pidfile")" 2>/dev/null || true
        rm -f "$pidfile"
    fi
}

if [ "${1:-}" = "stop" ]; then
    stop_one fenlevia
    stop_one sqlserver
    stop_one outside
    exit 0
fi

# Waits until something listens on port $1, while the process of pid file $2 lives.
wait_for_port() {
    for _ in $(seq 1 120); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        kill -0 "$(cat "$RUN_DIR/$2.pid")" 2>/dev/null || return 1
        sleep 1
    done
    return 1
}

if ! command -v ffmpeg >/dev/null && command -v apt-get >/dev/null && [ "$(id -u)" = 0 ]; then
    { apt-get update -q && apt-get install -y -q ffmpeg; } >/dev/null 2>&1 || echo "ffmpeg could not be installed: thumbnails and media info will fail"
fi

mkdir -p "$APP" "$RUN_DIR/medias" "$RUN_DIR/uploads" "$RUN_DIR/sql"
# The template that each new playlist copies (002_NorraRia/Databases), laid out where the code reads it.
TEMPLATE="$RUN_DIR/medias/misc/Databases/_default/masterdb.xml"
[ -f "$TEMPLATE" ] || { mkdir -p "$(dirname "$TEMPLATE")"; cp "$ROOT/002_NorraRia/Databases/_default/masterdb.xml" "$TEMPLATE"; }
dotnet publish "$ROOT/002_NorraRia/FenleVia.csproj" -c Release -o "$APP" > "$RUN_DIR/publish.log" 2>&1 \
    || { grep -E " error " "$RUN_DIR/publish.log" | sort -u; exit 1; }

# The certificate's password is kept in config.xml (secretKey); the certificate is made once.
SECRET=""
[ -f "$WEB/config.xml" ] && SECRET="$(sed -n 's:.*<secretKey>\(.*\)</secretKey>.*:\1:p' "$WEB/config.xml")"
if [ -z "$SECRET" ] || [ ! -f "$WEB/FenleVia.pfx" ]; then
    SECRET="$(openssl rand -hex 16)"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=FenleVia" \
        -keyout "$WEB/FenleVia.key" -out "$WEB/FenleVia.crt" 2>/dev/null
    openssl pkcs12 -export -inkey "$WEB/FenleVia.key" -in "$WEB/FenleVia.crt" \
        -out "$WEB/FenleVia.pfx" -passout "pass:$SECRET"
    rm -f "$WEB/FenleVia.key" "$WEB/FenleVia.crt"
fi

cat > "$WEB/config.xml" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <applicationDir>$WEB</applicationDir>
  <mediasDir>$RUN_DIR/medias</mediasDir>
  <mediasURL>http://127.0.0.1:$PORT/medias</mediasURL>
  <uploadMedias>$RUN_DIR/uploads</uploadMedias>
  <tvtslideURL>http://127.0.0.1:$PORT/TVTSlide</tvtslideURL>
  <corsOrigin>http://127.0.0.1:$PORT,http://localhost:$PORT</corsOrigin>
  <pfxName>FenleVia.pfx</pfxName>
  <secretKey>$SECRET</secretKey>
  <issuer>http://127.0.0.1:$PORT/FenleVia</issuer>
  <audience>FenleVia</audience>
</configuration>
XML

stop_one sqlserver
setsid dotnet run --project "$ROOT/stubs/SqlServerStandIn" -- "$SQL_PORT" "$RUN_DIR/sql" \
    > "$RUN_DIR/sqlserver.log" 2>&1 &
echo $! > "$RUN_DIR/sqlserver.pid"
wait_for_port "$SQL_PORT" sqlserver || { echo "The SQL Server stand-in did not start: see $RUN_DIR/sqlserver.log"; exit 1; }

stop_one outside
setsid dotnet run --project "$ROOT/stubs/OutsideServices" -- "$OUTSIDE_PORT" "$RUN_DIR/outside" \
    > "$RUN_DIR/outside.log" 2>&1 &
echo $! > "$RUN_DIR/outside.pid"
wait_for_port "$OUTSIDE_PORT" outside || { echo "The outside services stand-in did not start: see $RUN_DIR/outside.log"; exit 1; }

# The base schema goes into the empty main database once, before the program's migration runs.
if [ ! -f "$RUN_DIR/sql/TVTools.applied" ]; then
    dotnet run "$ROOT/apply-sql.cs" -- \
        "Data Source=127.0.0.1,$SQL_PORT;User ID=sa;Password=sa;Initial Catalog=TVTools;Encrypt=False" \
        "$ROOT/002_NorraRia/sql/TVTools.sql"
    touch "$RUN_DIR/sql/TVTools.applied"
fi

stop_one fenlevia
# The Claude stand-in's key comes from the environment: a plaintext key in appsettings.json would be
# rewritten encrypted into every copy the program starts from (the tests' too).
(cd "$APP" && AIProviders__Claude__ApiKey=standin-claude-key exec setsid dotnet FenleVia.dll --urls "http://127.0.0.1:$PORT") > "$RUN_DIR/fenlevia.log" 2>&1 &
echo $! > "$RUN_DIR/fenlevia.pid"
wait_for_port "$PORT" fenlevia || { echo "FenleVia did not start: see $RUN_DIR/fenlevia.log"; exit 1; }
echo "FenleVia: http://127.0.0.1:$PORT/FenleVia/swagger (JSON: /FenleVia/swagger/v1/swagger.json)"
echo "Stop with: $0 stop"
