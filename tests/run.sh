#!/usr/bin/env bash
# Builds the whole solution and runs every test.
# The Deployment tests need real servers: this script installs what is missing (Debian packages)
# and starts, on 127.0.0.1 only, each in a temporary folder with its own port, an OpenSSH server
# with a password login for a test user, PostgreSQL 15 and MariaDB with TLS on (a self-signed
# certificate), and php's built-in web server.
# The tests read addresses and credentials from the HANDKASSE_TEST_* variables; every server is
# stopped by its process id when the script ends.
set -euo pipefail
cd "$(dirname "$0")/.."

pg_bin=/usr/lib/postgresql/15/bin
missing=()
[[ -x /usr/sbin/sshd ]] || missing+=(openssh-server)
[[ -x $pg_bin/pg_ctl ]] || missing+=(postgresql-15)
command -v mariadbd >/dev/null || missing+=(mariadb-server)
command -v mariadb-dump >/dev/null || missing+=(mariadb-client)
command -v php >/dev/null || missing+=(php-cli)
command -v openssl >/dev/null || missing+=(openssl)
if ((${#missing[@]})); then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi

dotnet build TelraTor.Handkasse.sln

work=$(mktemp -d /tmp/handkasse-tests.XXXXXX)
chmod 755 "$work"
pids=()
cleanup() {
  local pid
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  for pid in "${pids[@]}"; do
    for _ in {1..100}; do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  done
  rm -rf "$work"
}
trap cleanup EXIT

free_port() {
  local port
  while :; do
    port=$((20000 + RANDOM % 40000))
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null || { echo "$port"; return; }
  done
}
wait_port() {
  for _ in {1..100}; do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.1
  done
  echo "Server on port $1 did not start." >&2
  tail -n 20 "$work"/ssh/log "$work"/mariadb/log "$work"/php.log >&2 || true
  return 1
}
as_postgres() { (cd "$work" && runuser -u postgres -- "$@"); }
secret() { od -An -tx1 -N12 /dev/urandom | tr -d ' \n'; }

# OpenSSH: own host key and config, stubs/ first on the login PATH, password login for the test user.
user=handkasse-test
id "$user" >/dev/null 2>&1 || useradd --create-home --shell /bin/sh "$user"
ssh_password=$(secret)
echo "$user:$ssh_password" | chpasswd
mkdir -p /run/sshd "$work/ssh" "$work/stubs" "$work/www"
cp stubs/* "$work/stubs/"
chmod 755 "$work/stubs"/*
chown "$user" "$work/www"
ssh-keygen -q -t ed25519 -N '' -f "$work/ssh/host_key"
ssh_port=$(free_port)
cat > "$work/ssh/sshd_config" <<EOF
Port $ssh_port
ListenAddress 127.0.0.1
HostKey $work/ssh/host_key
PidFile $work/ssh/sshd.pid
AllowUsers $user
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
UsePAM no
Subsystem sftp internal-sftp
SetEnv PATH=$work/stubs:/usr/local/bin:/usr/bin:/bin
EOF
/usr/sbin/sshd -D -e -f "$work/ssh/sshd_config" 2>"$work/ssh/log" &
pids+=($!)

# A self-signed certificate, with which PostgreSQL and MariaDB offer TLS.
mkdir -p "$work/tls"
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 \
  -keyout "$work/tls/key.pem" -out "$work/tls/cert.pem" 2>"$work/tls/log"

# PostgreSQL 15, run as the postgres user, with TLS.
pg_port=$(free_port)
pg_password=$(secret)
mkdir -p "$work/pg"
chown postgres "$work/pg"
install -o postgres -m 600 "$work/tls/cert.pem" "$work/tls/key.pem" "$work/pg/"
as_postgres "$pg_bin/initdb" -D "$work/pg/data" -U postgres --auth-local=trust --auth-host=scram-sha-256 >"$work/pg/initdb.log"
as_postgres "$pg_bin/pg_ctl" start -w -D "$work/pg/data" -l "$work/pg/log" \
  -o "-c listen_addresses=127.0.0.1 -p $pg_port -k $work/pg -c ssl=on -c ssl_cert_file=$work/pg/cert.pem -c ssl_key_file=$work/pg/key.pem"
pids+=($(head -n 1 "$work/pg/data/postmaster.pid"))
as_postgres "$pg_bin/psql" -q -h "$work/pg" -p "$pg_port" -d postgres -v ON_ERROR_STOP=1 \
  -c "CREATE ROLE telrator_handkasse LOGIN PASSWORD '$pg_password';" \
  -c "CREATE DATABASE telrator_handkasse OWNER telrator_handkasse;"

# MariaDB, run as the mysql user, with TLS.
my_port=$(free_port)
my_password=$(secret)
mkdir -p "$work/mariadb"
chown mysql "$work/mariadb"
install -o mysql -m 600 "$work/tls/cert.pem" "$work/tls/key.pem" "$work/mariadb/"
mariadb-install-db --no-defaults --user=mysql --datadir="$work/mariadb/data" --skip-test-db >"$work/mariadb/install.log"
mariadbd --no-defaults --user=mysql --datadir="$work/mariadb/data" --socket="$work/mariadb/socket" \
  --pid-file="$work/mariadb/pid" --bind-address=127.0.0.1 --port="$my_port" \
  --ssl-cert="$work/mariadb/cert.pem" --ssl-key="$work/mariadb/key.pem" 2>"$work/mariadb/log" &
pids+=($!)
wait_port "$my_port"
mariadb --no-defaults --socket="$work/mariadb/socket" -u root -e "
  CREATE DATABASE telrator_handkasse;
  CREATE USER 'telrator_handkasse'@'%' IDENTIFIED BY '$my_password';
  GRANT ALL PRIVILEGES ON telrator_handkasse.* TO 'telrator_handkasse'@'%';"

# php's built-in web server serves the SFTP target folder as the public URL.
web_port=$(free_port)
php -S "127.0.0.1:$web_port" -t "$work/www" >"$work/php.log" 2>&1 &
pids+=($!)
wait_port "$web_port"
wait_port "$ssh_port"

export HANDKASSE_TEST_SSH_PORT=$ssh_port HANDKASSE_TEST_SSH_USER=$user HANDKASSE_TEST_SSH_PASSWORD=$ssh_password
export HANDKASSE_TEST_SSH_FINGERPRINT=$(ssh-keygen -lf "$work/ssh/host_key.pub" | cut -d ' ' -f 2)
export HANDKASSE_TEST_WEB_ROOT=$work/www HANDKASSE_TEST_WEB_URL=http://127.0.0.1:$web_port/
export HANDKASSE_TEST_PG_PORT=$pg_port HANDKASSE_TEST_PG_PASSWORD=$pg_password
export HANDKASSE_TEST_MYSQL_PORT=$my_port HANDKASSE_TEST_MYSQL_PASSWORD=$my_password
# The tests' own temporary files go to a folder of their own, so /tmp holds only what the
# services write there over SSH.
mkdir -p "$work/tmp"
export TMPDIR=$work/tmp

dotnet test TelraTor.Handkasse.sln --no-build
