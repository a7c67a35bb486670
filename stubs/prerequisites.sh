#!/usr/bin/env bash
# Installs and starts what the tests need beside the .NET SDK, from Debian's packages (run as root):
# - snmpd, the SNMP agent on 127.0.0.1:161 with community public, for SnmpProvider;
# - firebird3.0-server on localhost:3050 with the server's log database MYQLOG.FDB (MYQLOG.sql beside
#   this script), written by LoggerManager's database target as user RALVIRIX.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

missing=()
command -v snmpd >/dev/null || missing+=(snmpd)
command -v isql-fb >/dev/null || missing+=(firebird3.0-server)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# Whether each one listens, not whether a process of that name exists (an ended one may linger as a zombie).
if ! ss -lun | grep -q '127.0.0.1:161 '; then
    /usr/sbin/snmpd -Lf /dev/null -u Debian-snmp -g Debian-snmp -p /run/snmpd.pid
fi

if ! ss -ltn | grep -q ':3050 '; then
    /etc/init.d/firebird3.0 start
    for _ in $(seq 30); do
        ss -ltn | grep -q ':3050 ' && break
        sleep 1
    done
fi
if [ ! -f /var/lib/firebird/3.0/data/MYQLOG.FDB ]; then
    . /etc/firebird/3.0/SYSDBA.password
    isql-fb -q -user "$ISC_USER" -password "$ISC_PASSWORD" -i "$here/MYQLOG.sql"
fi
