#!/usr/bin/env bash
# Sets up this machine's stand-ins for FF2WaveService (run as root, from anywhere):
# installs what is missing, starts Firebird with the stand-in NumberOK database and
# writes the NumberOk.ini that the service reads, then starts the Wave stand-in
# on https://localhost:7001 in the background; it prints to /tmp/wave_stub.log.
set -e
cd "$(dirname "$0")"
missing=""
for package in mono-devel mono-4.0-service firebird3.0-server firebird3.0-utils openssl curl; do
    dpkg -s $package >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

# NumberOK: Firebird 3 as SYSDBA, with the password made at install.
/etc/init.d/firebird3.0 start >/dev/null || /etc/init.d/firebird3.0 status
. /etc/firebird/3.0/SYSDBA.password
database=/var/lib/firebird/3.0/data/numberok.fdb
if [ ! -f $database ]; then
    { echo "CREATE DATABASE 'localhost:$database' USER 'SYSDBA' PASSWORD '$ISC_PASSWORD';"; cat numberok.sql; } > /tmp/numberok.sql
    isql-fb -q -i /tmp/numberok.sql
fi
# Where GetDBSettings looks: CommonApplicationData is /usr/share under Mono.
mkdir -p /usr/share/CALTAVIA/NumberOk3
printf 'Database.FB_Path %s\nDatabase.FB_User SYSDBA\nDatabase.FB_Password %s\n' $database "$ISC_PASSWORD" > /usr/share/CALTAVIA/NumberOk3/NumberOk.ini

# Wave: a certificate for localhost that Mono trusts, then the stand-in itself.
# cert-sync makes Mono's store the list it is given, so it gets the system's list too;
# it names a certificate by its subject, so each one made here has a subject of its own.
if [ ! -f wave.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=Wave stand-in $(date +%s%N)/CN=localhost" -addext subjectAltName=DNS:localhost -keyout wave.key -out wave.pem 2>/dev/null
fi
cat /etc/ssl/certs/ca-certificates.crt wave.pem > /tmp/wave_trust.pem
cert-sync --quiet /tmp/wave_trust.pem
pkill -f wave_stub.py || true
nohup python3 wave_stub.py wave.pem wave.key > /tmp/wave_stub.log 2>&1 &
for i in $(seq 50); do
    curl -sk https://localhost:7001/ec2/getMediaServersEx >/dev/null && exit 0
    sleep 0.2
done
echo "The Wave stand-in did not start: /tmp/wave_stub.log" >&2
exit 1
