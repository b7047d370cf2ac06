#!/usr/bin/env bash
# Stand-in for SQL Server (stubs/ only): starts a PostgreSQL of its own (as the postgres user, in
# a temporary folder, on port 54329), loads nexus.sql, makes a CA and a certificate for localhost,
# starts the TDS stand-in on port 1433, runs the command it is given with SSL_CERT_FILE pointing
# at that CA, and stops all it started. Usage: stubs/run.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
pgport=54329
work=$(mktemp -d)
chmod 755 "$work"
tds=
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
stop() {
  if [ -n "$tds" ]; then kill "$tds" 2>/dev/null || true; wait "$tds" 2>/dev/null || true; fi
  as_postgres "$pgbin/pg_ctl" -D "$work/pg" -m fast -w stop >/dev/null 2>&1 || true
  rm -rf "$work"
}
trap stop EXIT

mkdir "$work/pg"
[ "$(id -u)" = 0 ] && chown postgres "$work/pg"
as_postgres "$pgbin/initdb" -D "$work/pg" -U postgres --auth-local=trust --auth-host=scram-sha-256 >/dev/null
as_postgres "$pgbin/pg_ctl" -D "$work/pg" -l "$work/pg/server.log" -w start \
  -o "-p $pgport -k $work/pg -c listen_addresses=127.0.0.1" >/dev/null
as_postgres "$pgbin/psql" -h "$work/pg" -p "$pgport" -U postgres -d postgres -q -v ON_ERROR_STOP=1 < "$here/nexus.sql" >/dev/null

cd "$work"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 2 -subj "/CN=TdsServer test CA" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
printf 'subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1\nextendedKeyUsage=serverAuth\n' > server.ext
openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 2 -extfile server.ext -out server.pem 2>/dev/null
openssl pkcs12 -export -in server.pem -inkey server.key -out server.pfx -passout pass:
cd - >/dev/null

dotnet build "$here/TdsServer" -c Release -v quiet -nologo -o "$work/tds" >/dev/null
setsid dotnet "$work/tds/TdsServer.dll" "Host=127.0.0.1;Port=$pgport;Database=nexus" "$work/server.pfx" &
tds=$!
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.1; done

# The command runs in the background so that an interrupt or a stop reaches it before the
# clean-up above.
SSL_CERT_FILE="$work/ca.pem" "$@" &
command=$!
trap 'kill "$command" 2>/dev/null' INT TERM
status=0
wait "$command" || status=$?
while kill -0 "$command" 2>/dev/null; do wait "$command" || status=$?; done
exit "$status"
