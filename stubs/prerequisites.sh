#!/usr/bin/env bash
# Installs and starts what the tests need beside the .NET SDK: Debian's snmpd (SNMP agent on
# 127.0.0.1:161, community public, for SnmpProvider).
set -euo pipefail

if ! command -v snmpd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq snmpd >/dev/null
fi
if ! pgrep -x snmpd >/dev/null; then
    /usr/sbin/snmpd -Lf /dev/null -u Debian-snmp -g Debian-snmp -p /run/snmpd.pid
fi
