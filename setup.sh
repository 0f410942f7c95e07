#!/usr/bin/env bash
# Prepares this machine for both programs: Debian's MariaDB with database FMS and user app (no
# password), the schema and its rows, the fixed folders and the certificates that the code reads.
# Running it again does no harm.
set -euo pipefail
cd "$(dirname "$0")"
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo

if ! command -v mariadbd >/dev/null 2>&1; then
    $SUDO apt-get update
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y mariadb-server openssl
fi
if ! $SUDO mariadb-admin ping --silent >/dev/null 2>&1; then
    $SUDO service mariadb start || { $SUDO mariadbd-safe >/dev/null 2>&1 & }
    for _ in $(seq 60); do $SUDO mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
$SUDO mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS FMS CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'app'@'localhost';
CREATE USER IF NOT EXISTS 'app'@'127.0.0.1';
GRANT ALL ON FMS.* TO 'app'@'localhost';
GRANT ALL ON FMS.* TO 'app'@'127.0.0.1';
SQL
$SUDO mariadb FMS < Talrato.Fms.Data/database/fms.sql

# Fixed folders of the code, and the log folders that the NLog files and LogFileSettings name.
$SUDO mkdir -p /home/app/var/keys /home/app/var/fmsfirmware /home/app/var/log/sccapi /home/app/var/log/management
$SUDO chown -R "$(id -u):$(id -g)" /home/app/var

# The CA that device certificates are checked against, and SCC-CA.pem in the SCC API's folder.
keys=/home/app/var/keys
if [ ! -f $keys/ca.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=FMS Local CA" \
        -keyout $keys/ca.key -out $keys/ca.pem 2>/dev/null
fi
cp $keys/ca.pem Talrato.Fms.SccApi/SCC-CA.pem
# The certificate of the device stand-in (stubs/DeviceStandIn), issued by that CA for this machine.
if [ ! -f $keys/device.pem ]; then
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout $keys/device.key -out $keys/device.csr 2>/dev/null
    printf "subjectAltName=IP:127.0.0.1,DNS:localhost\n" > $keys/device.ext
    openssl x509 -req -in $keys/device.csr -CA $keys/ca.pem -CAkey $keys/ca.key -CAcreateserial -days 3650 \
        -extfile $keys/device.ext -out $keys/device.pem 2>/dev/null
fi
